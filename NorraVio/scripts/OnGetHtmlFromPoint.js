// GetHtmlFromPoint {x, y}: the element at that point of the screen.
handlers.GetHtmlFromPoint = function (command) {
  var point = pagePoint(command.x, command.y);
  var element = document.elementFromPoint(point[0], point[1]);
  return element ? { retCode: 1, customId: idOf(command, element) } : { retCode: 0 };
};
