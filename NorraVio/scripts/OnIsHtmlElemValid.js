// IsHtmlElemValid {customId}: retCode 1 while the element is still in the page.
handlers.IsHtmlElemValid = function (command) {
  var element = elementOf(command.customId);
  return { retCode: element && element.isConnected ? 1 : 0 };
};
