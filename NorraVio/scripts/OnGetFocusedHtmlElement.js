// GetFocusedHtmlElement: the customId of the element that has the focus.
handlers.GetFocusedHtmlElement = function (command) {
  return { retCode: 1, customId: idOf(command, document.activeElement || document.documentElement) };
};
