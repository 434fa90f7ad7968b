// GetHtmlTreeFromPoint {x, y}: the customIds of the element at that point of the screen and of its
// ancestors, innermost first.
handlers.GetHtmlTreeFromPoint = function (command) {
  var point = pagePoint(command.x, command.y), tree = [];
  for (var element = document.elementFromPoint(point[0], point[1]); element; element = element.parentElement) {
    tree.push(idOf(command, element));
  }
  return { retCode: tree.length ? 1 : 0, customIds: tree };
};
