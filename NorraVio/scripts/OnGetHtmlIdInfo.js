// GetHtmlIdInfo {customId}: what the element is: its tag, and the url and title of its page.
handlers.GetHtmlIdInfo = onElement(function (element) {
  return { retCode: 1, tagName: element.tagName, url: location.href, title: document.title };
});
