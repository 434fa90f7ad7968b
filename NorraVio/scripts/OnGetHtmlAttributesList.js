// GetHtmlAttributesList {customId, getAll}: the element's attributes as a map; without getAll only
// the common ones.
var commonAttributes = ["id", "name", "class", "type", "href", "src", "title", "alt", "value"];

handlers.GetHtmlAttributesList = onElement(function (element, command) {
  var map = attributes(element);
  if (!command.getAll) {
    Object.keys(map).forEach(function (name) {
      if (commonAttributes.indexOf(name) < 0) delete map[name];
    });
  }
  return { retCode: 1, attributes: map };
});
