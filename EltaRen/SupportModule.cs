/*
 * Defines the abstract contract for reading and acting on UI elements inside a window. It also
 * holds a few fixed settings supplied at construction. Every abstract member takes the target
 * window handle first. Most of them then identify an element by a cache id string. Several lookups
 * return strings, and the other members accept such strings as szCacheId. Subclasses supply all
 * element behaviour. This base class only stores the key classes, mixed-mode classes, process
 * filter, selector field and name.
 */
using System;

namespace EltaRen
{
	public abstract class SupportModule
	{
		/// <summary>
		/// Results come back as plain strings or nothing. Their format is left entirely to each
		/// subclass, so callers must match whichever implementation they hold.
		/// </summary>
		public abstract string ElementRectFromPoint(IntPtr hWnd, int x, int y);
		public abstract string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int x0, int y0);
		public abstract string ElementCacheIdFromSelector(IntPtr hWnd, string szSelector);
		public abstract string GetElementSelector(IntPtr hWnd, string szCacheId);
		public abstract string GetElementParentId(IntPtr hWnd, string szCacheId);

		public abstract string GetElementItems(IntPtr hWnd, string szCacheId);
		public abstract string GetElementSelectedItems(IntPtr hWnd, string szCacheId, int iMode);
		public abstract string GetElementTextInfo(IntPtr hWnd, string szCacheId);
		public abstract string GetElementValue(IntPtr hWnd, string szCacheId);
		public abstract string GetElementChildren(IntPtr hWnd, string szCacheId);
		public abstract string GetElementChecked(IntPtr hWnd, string szCacheId);
		public abstract string GetRectangleFromElem(IntPtr hWnd, string szCacheId);
		public abstract string GetElementAttribute(IntPtr hWnd, string szCacheId, string attrName);

		public abstract void ClickElement(IntPtr hWnd, string szCacheId, bool bAsync);
		public abstract void SetElementChecked(IntPtr hWnd, string szCacheId, bool bChecked, bool bAsync);
		public abstract void SetElementFocus(IntPtr hWnd, string szCacheId);
		public abstract void SetElementSelectedItems(IntPtr hWnd, string szCacheId, string szItemText, int iMode);
		public abstract void SetElementValue(IntPtr hWnd, string szCacheId, string value, bool bAppend);
		public abstract void SetElementAttribute(IntPtr hWnd, string szCacheId, string attrName, string attrValue);

		public abstract void ScrollIntoView(IntPtr hWnd, string szCacheId);
		public abstract string GetElementCss(IntPtr hWnd, string szCacheId, string cssName);

		public abstract string OnFindExtractPattern(IntPtr hWnd, string szCacheId1, string szCacheId2);
		public abstract string OnGetTableInfo(IntPtr hWnd, string szCacheId);
		public abstract string OnExtractDataByPattern(IntPtr hWnd, string rootCacheId, bool isTable, string sColumns);
		public abstract string GetRootElementId(IntPtr hWnd);
		public abstract string GetElementNodeName(IntPtr hWnd, string szCacheId);
		public abstract string GetAncestryInfo(IntPtr hWnd, string szCacheId, int iGetFlags);
		public abstract string GetElementSelectorWithAnchor(IntPtr hWnd, string szCacheId, string szAnchorId);
		public abstract string GetElementAttributeMap(IntPtr hWnd, string szCacheId, bool bGetAll);
		public abstract bool IsSameElement(IntPtr hWnd, string szCacheId1, string szCacheId2);
		public abstract string RebuildSelector(IntPtr hWnd, string szCacheId, string szSelector);
		public abstract void ReleaseElement(IntPtr hWnd, string szCacheId);

		/// <summary>
		/// These settings are assigned only in the constructor and exposed through getter-only
		/// properties, so they cannot be replaced afterwards. The arrays are stored as passed, not
		/// copied, so anyone holding the same array can still change its elements.
		/// </summary>
		private string[] _keyClasses;
		public string[] KeyClasses { get { return _keyClasses; } }

		private string[] _mixedModeClasses;
		public string[] MixedModeClasses { get { return _mixedModeClasses; } }

		private string _processFilter;
		public string ProcessFilter { get { return _processFilter; } }

		private string _selectorField;
		public string SelectorField { get { return _selectorField; } }

		/// <summary>
		/// Unlike the other settings, Name has a public setter and can change after construction.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Arguments are stored without checks, so null values pass straight through to the
		/// properties.
		/// </summary>
		public SupportModule(string[] keyClasses, string[] mixedModeClasses, string processFilter, string selectorField, string name)
		{
			_keyClasses = keyClasses;
			_mixedModeClasses = mixedModeClasses;
			_processFilter = processFilter;
			_selectorField = selectorField;
			Name = name;
		}
	}
}
