// GetHtmlAttribute {customId, attrName}: the attribute's value (attrValue), null when the element has none.
handlers.GetHtmlAttribute = onElement(function (element, command) {
  var value = attr(element, command.attrName);
  return { retCode: 1, attrValue: value === undefined ? null : value };
});
