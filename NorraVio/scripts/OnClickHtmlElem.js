// ClickHtmlElem {customId}: clicks the element.
handlers.ClickHtmlElem = onElement(function (element) {
  element.click();
  return { retCode: 1 };
});
