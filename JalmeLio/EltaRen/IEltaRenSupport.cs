using System;

namespace EltaRen
{
    /// <summary>
    /// These are element operations on a browser page. hWnd selects the browser window, and
    /// elements are addressed by cacheId strings returned from the lookup methods, such as
    /// ElementCacheIdFromPoint, ElementCacheIdFromSelector and GetRootElementId. Results come back
    /// as strings (JSON lists or dictionaries where the member comments say so), except
    /// IsSameElement, which returns bool. The setter and action methods return nothing.
    /// </summary>
    interface IEltaRenSupport
    {
        #region 基础操作接口
        /// <summary>
        /// 根据坐标获取元素的矩形区域（用于截图区域）
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="x">X轴坐标（绝对值）</param>
        /// <param name="y">Y轴坐标（绝对值）</param>
        string ElementRectFromPoint(IntPtr hWnd, int x, int y);

        /// <summary>
        /// 根据坐标获取元素的cacheId
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="x">X轴坐标（绝对值）</param>
        /// <param name="y">Y轴坐标（绝对值）</param>
        /// <param name="x0">X轴坐标（相对值）</param>
        /// <param name="y0">Y轴坐标（相对值）</param>
        string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);

        /// <summary>
        /// （仅brunch支持）根据UiBot定制格式选择器获取CacheId
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szSelector">eltaren v6定制格式，可以由元素拾取api返回，使用-诸如 http://www.baidu.com-BODY/form/ids=kw的字符串</param>
        string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector);

        /// <summary>
        /// 根据cacheId获取定制的选择器表达式
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        string GetElementSelector(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 根据cacheId获取其父节点的cacheId
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        string GetElementParentId(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 根据cacheId获取其指向的option子元素列表，如Select列表
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        string GetElementItems(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 根据cacheId获取选中的option子元素列表，如Select列表
        /// </summary>
        string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode);

        /// <summary>
        /// 根据cacheId获取其文本
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        string GetElementTextInfo(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 根据cacheId获取其值
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        string GetElementValue(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 根据cacheId获取其子节点，如果存在则返回CacheId的json列表
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        string GetElementChildren(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 针对Checkbox和Radio，获取其是否选中
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        string GetElementChecked(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 获取相对于Tab页的矩形区域的集合
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        string GetRectangleFromElem(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 获取指定元素的属性
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">指向元素的cachedId</param>
        /// <param name="attrName">属性名</param>
        string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName);

        /// <summary>
        /// 完成对Input元素的模拟单击操作
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        /// <param name="bAsync">true表示异步返回，false同步返回</param>
        void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync);

        /// <summary>
        /// 完成对Input元素的Checkbox和Radio设置选中操作
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        /// <param name="bChecked">设置为选中(true)还是设置为无效(false)</param>
        /// <param name="bAsync">true表示异步返回，false同步返回</param>
        void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync);

        /// <summary>
        /// 完成对元素的文本输入框和复合输入框（&lt;select multiple&gt; 或 &lt;input list&gt;）设置光标操作
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        void SetElementFocus(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 完成对元素的复合输入框（&lt;select multiple&gt; 或 &lt;input list&gt;）设置选中Text的操作
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        /// <param name="szItemText">选中项的文本</param>
        /// <param name="iMode">0表示默认模式,使用{szItemText}部分匹配方式选中，1表示值相等的模式,使用{szItemText}全匹配，2表示Text精准匹配选中，文本必须全等于szItemText</param>
        void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode);

        /// <summary>
        /// 完成对元素的文本输入框设置值的操作
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        /// <param name="value">针对文本输入框的值</param>
        /// <param name="bAppend">true表示值追加在末尾，false表示值清空后输入</param>
        void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend);

        /// <summary>
        /// 完成对元素的属性设置的操作
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        /// <param name="attrName">属性名</param>
        /// <param name="attrValue">属性值</param>
        void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue);

        /// <summary>
        /// 将指定元素滚动到可视区域内
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">元素的cacheId</param>
        void ScrollIntoView(IntPtr hWnd, string szCacheId);
        #endregion

        #region Brunch Only Methods
        /// <summary>
        /// 获取指向元素的样式表属性
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="szCacheId">指向元素的cachedId</param>
        /// <param name="cssName">css属性名</param>
        string GetElementCss(IntPtr hWnd, string szCacheId, string cssName);

        /// <summary>
        /// 完成智能化的列表数据自动识别的操作，返回数据识别的规则
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        string OnFindExtractPattern(IntPtr hWnd, string customId1, string customId2);

        /// <summary>
        /// 完成智能化的表格数据自动识别的操作
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        string OnGetTableInfo(IntPtr hWnd, string customId);

        /// <summary>
        /// 利用识别操作返回的规则文本来提取数据
        /// </summary>
        /// <param name="hWnd">网页的顶层窗口句柄，分配给ChannelAgentFirefox时用ChromeIpcClient.InvokeHelperApp要传入hWnd！</param>
        /// <param name="sColumns">可以为null，输出列的索引和size目标是树状结构，优先返回树状结构</param>
        string OnExtractDataByPattern(IntPtr hWnd, string rootCustomId, bool isTable, string sColumns);
        #endregion

        #region EltaRen V7新增
        /// <summary>
        /// 获取DOM树顶层元素（窗口文档）的CacheId
        /// </summary>
        /// <param name="hWnd">浏览器窗口句柄（即分配给ChromeIpcClient.InvokeHelperApp的hWnd）</param>
        string GetRootElementId(IntPtr hWnd);

        /// <summary>
        /// 获取元素的节点类型
        /// </summary>
        /// <param name="hWnd">浏览器窗口句柄（即分配给ChromeIpcClient.InvokeHelperApp的hWnd）</param>
        /// <param name="szCacheId">当前元素的cacheId</param>
        string GetElementNodeName(IntPtr hWnd, string szCacheId);

        /// <summary>
        /// 获取元素祖父链路，szCacheId及祖父节点的属性信息，如标签名、属性列表等
        /// </summary>
        /// <param name="hWnd">浏览器窗口句柄（即分配给ChromeIpcClient.InvokeHelperApp的hWnd）</param>
        /// <param name="szCacheId">当前元素的cacheId</param>
        /// <param name="iGetFlags">选项组合，可以获取不同的属性</param>
        string GetAncestryInfo(IntPtr hWnd, string szCacheId, int iGetFlags);

        /// <summary>
        /// 获取基于锚点定制的元素的选择器表达式
        /// </summary>
        /// <param name="hWnd">浏览器窗口句柄（即分配给ChromeIpcClient.InvokeHelperApp的hWnd）</param>
        /// <param name="szCacheId">当前元素的cacheId</param>
        /// <param name="szAnchorId">锚点元素的cacheId</param>
        /// <returns>返回的文本是{rootpath}Webpage-http://www.baidu.com/Frame-id=kg_body_content/P-id=%40eB8DB%5EformInput/%40(5|id|Input|StId-v|wd|3|0)</returns>
        string GetElementSelectorWithAnchor(IntPtr hWnd, string szCacheId, string szAnchorId);

        /// <summary>
        /// 获取当前元素的HTML属性键值对
        /// </summary>
        /// <param name="hWnd">浏览器窗口句柄（即分配给ChromeIpcClient.InvokeHelperApp的hWnd）</param>
        /// <param name="szCacheId">当前元素的cacheId</param>
        /// <param name="bGetAll">是否只获取标准属性(href/id/name等)</param>
        /// <returns>返回JSON字典值</returns>
        string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll);

        /// <summary>
        /// 查询两个CacheId是否关联到同一个元素
        /// </summary>
        /// <param name="hWnd">浏览器窗口句柄（即分配给ChromeIpcClient.InvokeHelperApp的hWnd）</param>
        /// <param name="szCacheId1">元素1的CacheId</param>
        /// <param name="szCacheId2">元素2的CacheId</param>
        /// <returns>返回true表示指向同一个元素，GetElementSelector获得的选择器是等效的</returns>
        bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2);

        /// <summary>
        /// 重建一个元素的选择器表达式，起到自适应(refinement)的作用
        /// </summary>
        /// <param name="hWnd">浏览器窗口句柄（即分配给ChromeIpcClient.InvokeHelperApp的hWnd）</param>
        /// <param name="szCacheId">当前元素的CacheId</param>
        /// <param name="szSelector">原来的选择器表达式，是GetElementSelector返回的值，或基于锚点的选择器表达式默认值为GetElementSelector返回的值。</param>
        /// <returns>返回重建的选择器表达式，在两个元素类似或位置有偏移时，仍可以定位在同一个元素上</returns>
        string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector);
        #endregion
    }
}
