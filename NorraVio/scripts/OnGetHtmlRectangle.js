// GetHtmlRectangle {customId}: the element's rectangle on the screen.
handlers.GetHtmlRectangle = onElement(function (element) {
  return { retCode: 1, rect: screenRect(element.getBoundingClientRect()) };
});
