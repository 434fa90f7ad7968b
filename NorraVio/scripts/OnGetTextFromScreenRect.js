// GetTextFromScreenRect {x, y, width, height}: the page's text that lies inside that rectangle of the screen.
handlers.GetTextFromScreenRect = function (command) {
  var topLeft = pagePoint(command.x, command.y);
  var bottomRight = pagePoint(command.x + command.width, command.y + command.height);
  var text = textPieces(document.body).filter(function (piece) {
    var rect = piece.rect;
    return rect.left >= topLeft[0] && rect.top >= topLeft[1] && rect.right <= bottomRight[0] && rect.bottom <= bottomRight[1];
  }).map(function (piece) {
    return piece.text;
  }).join("");
  return { retCode: 1, text: text };
};
