// GetElementTextInfoEx {customId}: the element's pieces of text, each with its rectangle on the screen.
handlers.GetElementTextInfoEx = onElement(function (element) {
  return {
    retCode: 1,
    texts: textPieces(element).map(function (piece) { return { text: piece.text, rect: screenRect(piece.rect) }; })
  };
});
