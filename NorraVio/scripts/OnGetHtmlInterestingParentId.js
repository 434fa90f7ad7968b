// GetHtmlInterestingParentId {customId}: the element's parent; the root has none.
handlers.GetHtmlInterestingParentId = onElement(function (element, command) {
  return element.parentElement ? { retCode: 1, customId: idOf(command, element.parentElement) } : { retCode: 0 };
});
