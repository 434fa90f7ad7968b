// GetHtmlAncestryInfo {customId, flags}: the element and its ancestors up to the root, each as
// {customId, tag}; flags 1 adds each one's attributes.
handlers.GetHtmlAncestryInfo = onElement(function (element, command) {
  var ancestry = [];
  for (; element; element = element.parentElement) {
    var info = { customId: idOf(command, element), tag: element.tagName };
    if (command.flags & 1) info.attributes = attributes(element);
    ancestry.push(info);
  }
  return { retCode: 1, ancestry: ancestry };
});
