/*
 * Loads a plug-in assembly from a file path and picks its first public type that implements an
 * interface with a given simple name. It creates one instance of that type and forwards each
 * UI-element operation to a method of the same name on that instance, using late-bound reflection.
 * The constructor must finish before any forwarder runs, because every forwarder reads the
 * _modType and _obj fields it sets. Arguments are boxed into an object array in the order of the
 * override's parameters, and results are cast to string or bool. Most forwarders catch every
 * exception and return null or just return, a few log it first, IsSameElement falls back to
 * comparing ids, and two let it propagate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EltaRen
{
    /// <summary>
    /// Adapter that forwards every call by reflection to one instance of the first exported type in
    /// a plug-in assembly that implements an interface named IEltaRenSupport. Nothing is cached
    /// beyond that instance, so every call resolves the member by name at call time.
    /// </summary>
    public class SupportDotNetModule : SupportModule
    {
        /// <summary>
        /// Tag passed to the logger so that entries written by this adapter can be told apart; only
        /// the catch blocks that log use it.
        /// </summary>
        private const String CLASS_NAME = "SupportDotNetModule";
        /// <summary>
        /// Assembly loaded from dllPath and kept for the life of the adapter, though only the
        /// constructor reads it.
        /// </summary>
        private Assembly _assembly;
        /// <summary>
        /// Type that every forwarder resolves its method on, by name, at each call; it remains null
        /// if the type scan below is cut short by ReflectionTypeLoadException.
        /// </summary>
        private Type     _modType;
        /// <summary>
        /// The single plug-in instance that receives every forwarded call, so any state the plug-in
        /// keeps between calls lives in this object and is shared by all callers of this adapter.
        /// </summary>
        private Object   _obj;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="keyClasses"></param>
        /// <param name="mixedModeClasses"></param>
        /// <param name="processFilter"></param>
        /// <param name="selectorField"></param>
        public SupportDotNetModule(String[] keyClasses, String[] mixedModeClasses, String processFilter, String selectorField, String name, String dllPath)
            : base(keyClasses, mixedModeClasses, processFilter, selectorField, name)
        {
            // LoadFile loads from exactly this path and sits outside the try, so a missing or
            // unloadable file throws out of the constructor instead of being caught below.
            _assembly = Assembly.LoadFile(dllPath);
            try
            {
                // Only public types are scanned; the first one in the returned order whose
                // interface list matches is taken, and any later matches are ignored.
                foreach (Type type in _assembly.GetExportedTypes())
                {
                    // A fresh list per type collects the simple names of every interface the type
                    // implements, inherited ones included.
                    List<String> typeList = new List<string>();
                    foreach (Type inter in type.GetInterfaces())
                    {
                        typeList.Add(inter.Name);
                    }
                    // The test is a case-sensitive match on the interface's simple Name, so an
                    // interface of that name in any namespace qualifies. For example, a type
                    // implementing Foo.IEltaRenSupport and IDisposable yields a list holding
                    // "IDisposable" and "IEltaRenSupport", which matches.
                    if(typeList.IndexOf("IEltaRenSupport") >= 0)
                    {
                        _modType = type;
                        break;
                    }
                }
                // Activator.CreateInstance needs a parameterless constructor on the chosen type.
                // When no type matched, _modType is null, and the ArgumentNullException this
                // throws leaves the constructor, since only ReflectionTypeLoadException is caught.
                _obj = Activator.CreateInstance(_modType);
            }
            catch (ReflectionTypeLoadException ex)
            {
                //防止出现异常导致程序启动失败
            }
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~SupportDotNetModule()
        {

        }

        /// <summary>
        /// 按坐标查找UI元素的回调因子：只按坐标查找，但仍然使用句柄作为过滤依据
        /// </summary>
        /// <param name="hWnd">目标窗口句柄</param>
        /// <param name="x">坐标点</param>
        /// <param name="y">坐标点</param>
        /// <returns></returns>
        public override String ElementRectFromPoint(IntPtr hWnd, int x, int y)
        {
            // There is no try here, so a MissingMethodException, a TargetInvocationException
            // wrapping a plug-in exception, or an InvalidCastException for a non-string result all
            // reach the caller; a null result casts to null.
            return (String)_modType.InvokeMember("ElementRectFromPoint", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, x, y });
        }

        /// <summary>
        /// 按坐标查找对象的方法：坐标点必须位于指定窗口内
        /// </summary>
        /// <param name="hWnd">对象所属顶层窗口句柄</param>
        /// <param name="x">坐标点</param>
        /// <param name="y">坐标点</param>
        /// <param name="x0">窗口坐标原点(左上角)</param>
        /// <param name="y0">窗口坐标原点(左上角)</param>
        /// <returns>返回一个缓存编号数组，分量0是查找到的对象ID，分量1是该对象所属最顶层的祖先节点ID，分量2是最底层子窗口句柄(十进制)</returns>
        public override String ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0)
        {
            try {
                // Arguments go in the order hWnd, x, y, x0, y0, and InvokeMember binds by name and
                // by these runtime argument types, so the plug-in method must accept an IntPtr
                // followed by four ints in that order.
                return (String)_modType.InvokeMember("ElementCacheIdFromPoint", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, x, y, x0, y0 });
            }
            catch (Exception ex)
            {
                // The full exception text is logged, including the inner exception of a
                // TargetInvocationException, and null is then returned, so null covers both
                // "nothing found" from the plug-in and a failed call.
                Logger.Instance.E(CLASS_NAME, ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// 按选择器查找UI元素的回调因子
        /// </summary>
        /// <param name="hWnd">UI所在窗口的句柄</param>
        /// <param name="szSelector">目标UI的选择器</param>
        /// <returns>返回一个缓存编号数组，分量按固定的格式顺序排列如下：
        ///   [0]: UI元素在注入模块中的缓存编号(cacheId)
        ///   [1]: UI元素在本模块中的缓存编号(cacheId)
        ///   [2]: UI元素直接所属的视图句柄，如果没有则返回-1
        /// </returns>
        public override String ElementCacheIdFromSelector(IntPtr hWnd, String szSelector)
        {
            try
            {
                // The selector is forwarded unchanged; the three-part result described above is
                // produced entirely by the plug-in, and this method neither parses nor checks it.
                return (String)_modType.InvokeMember("ElementCacheIdFromSelector", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szSelector });
            }
            catch (Exception ex)
            {
                Logger.Instance.E(CLASS_NAME, ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// 用于获取UI元素的选择器
        /// </summary>
        /// <param name="hWnd">UI元素所在的窗口句柄</param>
        /// <param name="szCacheId">本模块的UI元素缓存编号</param>
        /// <returns>返回UI元素的选择器表达式</returns>
        public override String GetElementSelector(IntPtr hWnd, String szCacheId)
        {
            // As in ElementRectFromPoint, nothing is caught here, so a failure surfaces to the
            // caller instead of becoming null.
            return (String)_modType.InvokeMember("GetElementSelector", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
        }

        /// <summary>
        /// Forwards to the plug-in's GetElementParentId; any exception is discarded without logging
        /// and null is returned.
        /// </summary>
        public override String GetElementParentId(IntPtr hWnd, String szCacheId)
        {
            try 
            {
                return (String)_modType.InvokeMember("GetElementParentId", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 将元素的元素集合化,可能将元素化为行,节点等其它集合单元.调用时需要判断返回值是否为null
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <returns></returns>
        public override String GetElementItems(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // Any failure yields null, including the plug-in not defining GetElementItems at
                // all (MissingMethodException); this is how the "not supported" result described
                // above comes about.
                return (String)_modType.InvokeMember("GetElementItems", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取元素中已选择元素,如下拉列表中的当前选项,表格中的当前行等.调用时需要判断返回值是否为null
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <param name="iMode"></param>
        /// <returns></returns>
        public override String GetElementSelectedItems(IntPtr hWnd, String szCacheId, int iMode)
        {
            try
            {
                // iMode is boxed as an int and passed through unchanged, and its meaning is left
                // to the plug-in.
                return (String)_modType.InvokeMember("GetElementSelectedItems", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, iMode });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取元素中的文字
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <returns></returns>
        public override String GetElementTextInfo(IntPtr hWnd, String szCacheId)
        {
            try
            {
                return (String)_modType.InvokeMember("GetElementTextInfo", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取元素中的值
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <returns></returns>
        public override String GetElementValue(IntPtr hWnd, String szCacheId)
        {
            try
            {
                return (String)_modType.InvokeMember("GetElementValue", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取元素中的元素列表.调用时需要判断返回值是否为null
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <returns></returns>
        public override String GetElementChildren(IntPtr hWnd, String szCacheId)
        {
            try
            {
                return (String)_modType.InvokeMember("GetElementChildren", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取元素中的选择状态.调用时需要判断返回值是否为null
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <returns></returns>
        public override String GetElementChecked(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // The result is cast to string, not bool, so the checked state comes back in
                // whatever text form the plug-in returns; a non-string return fails the cast
                // inside the try and becomes null.
                return (String)_modType.InvokeMember("GetElementChecked", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }
        
        /// <summary>
        /// 基于UI元素缓存编号的API之六：按缓存编号获取指定元素的矩形
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd">UI元素所在的窗口句柄</param>
        /// <param name="szCacheId">本模块的UI元素缓存编号</param>
        /// <returns></returns>
        public override String GetRectangleFromElem(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // The rectangle comes back as a string whose format is set by the plug-in; this
                // method does not parse it.
                return (String)_modType.InvokeMember("GetRectangleFromElem", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取一个UI对象的Html属性
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <param name="attrName"></param>
        /// <returns></returns>
        public override String GetElementAttribute(IntPtr hWnd, String szCacheId, String attrName)
        {
            try{
                // attrName is the third argument, after the window handle and the cache id.
                return (String)_modType.InvokeMember("GetElementAttribute", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, attrName });
            }
            catch(Exception ex){
                
            }
            return null;
        }

        /// <summary>
        /// 基于UI元素缓存编号的API之一：执行点击动作的回调因子
        /// </summary>
        /// <param name="hWnd">UI元素所在的窗口句柄</param>
        /// <param name="szCacheId">本模块的UI元素缓存编号</param>
        public override void ClickElement(IntPtr hWnd, String szCacheId, bool bAsync)
        {
            try
            {
                // bAsync is only forwarded. This call itself is synchronous and waits for
                // InvokeMember to return, whatever the plug-in does with the flag.
                _modType.InvokeMember("ClickElement", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId ,bAsync });
            }
            catch (Exception ex)
            {
                // Failures are logged and otherwise ignored, so the caller gets no sign that the
                // click did not happen.
                Logger.Instance.E(CLASS_NAME, ex.ToString());
            }
        }

        /// <summary>
        /// 基于UI元素缓存编号的API之二：设置选择状态的回调因子
        /// </summary>
        /// <param name="hWnd">UI元素所在的窗口句柄</param>
        /// <param name="szCacheId">本模块的UI元素缓存编号</param>
        /// <param name="bChecked">选择状态,true为选中,false为取消选择</param>
        public override void SetElementChecked(IntPtr hWnd, String szCacheId, bool bChecked, bool bAsync)
        {
            try
            {
                // Both flags are bool, so the binder cannot tell them apart by type; the plug-in's
                // parameters must be in the same order, bChecked then bAsync, or the values would
                // silently swap roles.
                _modType.InvokeMember("SetElementChecked", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, bChecked, bAsync });
            }
            catch (Exception ex)
            {
                Logger.Instance.E(CLASS_NAME, ex.ToString());
            }
        }

        /// <summary>
        /// 基于UI元素缓存编号的API之三：设置焦点的回调因子
        /// </summary>
        /// <param name="hWnd">UI元素所在的窗口句柄</param>
        /// <param name="szCacheId">本模块的UI元素缓存编号</param>
        public override void SetElementFocus(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // Unlike ClickElement, failures here are swallowed without logging.
                _modType.InvokeMember("SetElementFocus", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// 基于UI元素缓存编号的API之四：单选/多选
        /// 有的窗口可能会没响应(与具体应用区别)
        /// </summary>
        /// <param name="hWnd">UI元素所在的窗口句柄</param>
        /// <param name="szCacheId">本模块的UI元素缓存编号</param>
        /// <param name="szItemText">选项显示的文本</param>
        /// <param name="iMode">枚举量,0为选择任意一个选项,1为选择多个选项,-1为取消选择多个选项</param>
        public override void SetElementSelectedItems(IntPtr hWnd, String szCacheId, String szItemText, int iMode)
        {
            try
            {
                // The item is named by its display text and passed through as is; no matching
                // against the element's items happens in this adapter.
                _modType.InvokeMember("SetElementSelectedItems", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, szItemText, iMode });
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// 基于UI元素缓存编号的API之五：设置元素的取值
        /// </summary>
        /// <param name="hWnd">UI元素所在的窗口句柄</param>
        /// <param name="szCacheId">本模块的UI元素缓存编号</param>
        /// <param name="value">元素待设置的取值文本</param>
        public override void SetElementValue(IntPtr hWnd, String szCacheId, String value, bool bAppend)
        {
            try
            {
                // value and bAppend are passed in that order; failures are logged like those of
                // ClickElement and SetElementChecked.
                _modType.InvokeMember("SetElementValue", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, value, bAppend });
            }
            catch (Exception ex)
            {
                Logger.Instance.E(CLASS_NAME, ex.ToString());
            }
        }

        /// <summary>
        /// 设置一个UI对象的一个属性并存入
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        public override void SetElementAttribute(IntPtr hWnd, String szCacheId, String attrName, String attrValue)
        {
            try
            {
                // attrName and attrValue are both strings, so only their position tells the
                // plug-in which is which; their order here must match its parameter order.
                _modType.InvokeMember("SetElementAttribute", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, attrName, attrValue });
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// 逐渐滚动UI元素可视区域的指定区域可见
        /// </summary>
        /// <param name="hWnd">UI元素所在的窗口句柄</param>
        /// <param name="szCacheId">本模块的UI元素缓存编号</param>
        public override void ScrollIntoView(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // Failures are swallowed without logging, so the caller cannot tell whether
                // scrolling happened.
                _modType.InvokeMember("ScrollIntoView", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// 获取元素的CSS计算值
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <param name="cssName"></param>
        /// <returns></returns>
        public override String GetElementCss(IntPtr hWnd, String szCacheId, String cssName)
        {
            try
            {
                // cssName is forwarded as given; any exception ends in null.
                return (String)_modType.InvokeMember("GetElementCss", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, cssName });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 根据selId通过一个机制找到另一个selId, 如果sel是表格, 则返回能完整抓取该表所有行的selId, 如果sel是一个表格单元格,则返回相对应的另一个单元格selId
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId1"></param>
        /// <param name="szCacheId2"></param>
        /// <returns></returns>
        public override String OnFindExtractPattern(IntPtr hWnd, String szCacheId1, String szCacheId2)
        {
            try
            {
                // The two ids are passed as szCacheId1 then szCacheId2, and since both are
                // strings, swapping them would still bind; only position carries their meaning.
                return (String)_modType.InvokeMember("OnFindExtractPattern", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId1, szCacheId2 });
            }
            catch (Exception ex)
            {

            }
            return null;
        }
        /// <summary>
        /// Forwards hWnd and szCacheId to the plug-in's OnGetTableInfo; any exception is dropped
        /// without logging and null is returned.
        /// </summary>
        public override String OnGetTableInfo(IntPtr hWnd, string szCacheId)
        {
            try
            {
                return (String)_modType.InvokeMember("OnGetTableInfo", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }
        public override String OnExtractDataByPattern(IntPtr hWnd, String rootCacheId, bool isTable, String sColumns)
        {
            try
            {
                // isTable is boxed as a bool and sColumns is passed untouched; the column list
                // format is up to the plug-in.
                return (String)_modType.InvokeMember("OnExtractDataByPattern", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, rootCacheId, isTable, sColumns });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取窗口的根CacheId,只用于浏览器等特殊窗口.调用时需要判断返回值是否为null
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <returns></returns>
        public override String GetRootElementId(IntPtr hWnd)
        {
            try
            {
                // The argument array holds only hWnd, so the plug-in method must take a single
                // parameter that accepts an IntPtr.
                return (String)_modType.InvokeMember("GetRootElementId", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取元素的名称:如div节点,table节点等,只用于浏览器等特殊窗口.调用时需要判断返回值是否为null
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <returns></returns>
        public override String GetElementNodeName(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // As with the other optional queries, a plug-in without this method makes the call
                // end in null.
                return (String)_modType.InvokeMember("GetElementNodeName", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// Forwards hWnd, szCacheId and the int flags unchanged to the plug-in's GetAncestryInfo;
        /// any failure gives null without logging.
        /// </summary>
        public override String GetAncestryInfo(IntPtr hWnd, String szCacheId, int iGetFlags)
        {
            try
            {
                return (String)_modType.InvokeMember("GetAncestryInfo", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, iGetFlags });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// Forwards the element id and the anchor id, in that order, to the plug-in's
        /// GetElementSelectorWithAnchor; any failure gives null without logging.
        /// </summary>
        public override String GetElementSelectorWithAnchor(IntPtr hWnd, String szCacheId, String szAnchorId)
        {
            try
            {
                return (String)_modType.InvokeMember("GetElementSelectorWithAnchor", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, szAnchorId });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 获取元素的已设置的属性列表.调用时需要判断返回值是否为null
        /// 如果不支持调用,则返回null
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <returns></returns>
        public override String GetElementAttributeMap(IntPtr hWnd, String szCacheId, bool bGetAll)
        {
            try
            {
                // bGetAll is boxed as a bool and passed through; what "all" includes is up to the
                // plug-in.
                return (String)_modType.InvokeMember("GetElementAttributeMap", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, bGetAll });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 判断两个元素是否构成相同元素
        /// 如果不支持调用,则返回同CacheId的比较结果
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId1"></param>
        /// <param name="szCacheId2"></param>
        /// <returns></returns>
        public override bool IsSameElement(IntPtr hWnd, String szCacheId1, String szCacheId2)
        {
            try
            {
                // The boxed result is unboxed to bool, so a null or non-bool return throws inside
                // the try and also ends in the fallback below.
                return (bool)_modType.InvokeMember("IsSameElement", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId1, szCacheId2 });
            }
            catch (Exception ex)
            {

            }
            // Fallback when the call fails: string == compares by value, so ids "12" and "12" give
            // true, "12" and "13" give false, and two null ids give true.
            return szCacheId1 == szCacheId2;
        }

        /// <summary>
        /// 获取修改后选择器
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        /// <param name="szSelector"></param>
        /// <returns></returns>
        public override String RebuildSelector(IntPtr hWnd, String szCacheId, String szSelector)
        {
            try
            {
                // The plug-in receives the existing selector along with the element id and returns
                // the rebuilt one; any exception gives null.
                return (String)_modType.InvokeMember("RebuildSelector", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId, szSelector });
            }
            catch (Exception ex)
            {

            }
            return null;
        }

        /// <summary>
        /// 释放CID为mnCacheId的缓存, 如果mnCacheId == -1, 则释放该HWND下的所有缓存
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="szCacheId"></param>
        public override void ReleaseElement(IntPtr hWnd, String szCacheId)
        {
            try
            {
                // The id is forwarded as a string without interpretation; any special value, such
                // as one meaning every element of the window, is handled by the plug-in if at all.
                _modType.InvokeMember("ReleaseElement", BindingFlags.InvokeMethod, null, _obj, new Object[] { hWnd, szCacheId });
            }
            catch (Exception ex)
            {

            }
        }
    }
}
