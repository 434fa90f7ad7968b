/*
 * Defines the COM dispatch contract that Window implements. The interface's fixed Guid and DispId
 * values 1 to 12 give late-bound callers stable identities for each member. Parameters named
 * option take null by default and are accepted by every member that has them. GetSize is declared
 * as object but returns a JSON string.
 */
using System.Runtime.InteropServices;

namespace Window
{
    #region Interfaces
    [Guid("1077DC39-B337-420C-8246-43B0B9ED0A2B")]
    public interface Window_Interface
    {
        [DispId(1)]
        void Close(string ele);

        [DispId(2)]
        int GetActive();

        [DispId(3)]
        void SetActive(string ele);

        [DispId(4)]
        void Show(string ele, string cmd);

        [DispId(5)]
        object GetSize(string ele, string option = null);

        [DispId(6)]
        void SetSize(string ele, int width, int height, string option = null);

        [DispId(7)]
        void Move(string ele, int x, int y, string option = null);

        [DispId(8)]
        void TopMost(string ele, bool bTopMost = true, string option = null);

        [DispId(9)]
        string GetClass(string ele, string option = null);

        [DispId(10)]
        string GetPath(string ele, string option = null);

        [DispId(11)]
        int GetPID(string ele, string option = null);

        [DispId(12)]
        bool Exists(string ele, string option = null);
    }
    #endregion
}
