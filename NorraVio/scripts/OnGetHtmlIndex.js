// GetHtmlIndex {customId}: the element's place (from 1) among the page's elements with its tag.
handlers.GetHtmlIndex = onElement(function (element) {
  return { retCode: 1, index: Array.from(document.getElementsByTagName(element.tagName)).indexOf(element) + 1 };
});
