namespace EltaRen
{
    /// <summary>
    /// Besides these members, the CV engine's result codes are cast into it as they are (100 when
    /// recognition gives nothing, 600 while another recognition runs).
    /// </summary>
    public enum ErrorCode
    {
        Succeeded = 0,
        Common_Exception = 1,
        ElWndNotFound = 2,
        ITEM_NOT_FOUND = 3,
        CBP_Cv_Element_Selector_Empty = 4,
        RECORD_CV_INIT_FAILED = 5,
        RECOGNIZE_BUSY = 600
    }
}
