// SetFocusedHtmlElement {customId}: gives the element the focus.
handlers.SetFocusedHtmlElement = onElement(function (element) {
  element.focus();
  return { retCode: 1 };
});
