// CheckHtmlElem {customId, checked}: checks or clears a checkbox or radio button by a click, as a user would.
handlers.CheckHtmlElem = onElement(function (element, command) {
  if (element.checked !== !!command.checked) element.click();
  return { retCode: 1 };
});
