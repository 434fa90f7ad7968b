// GetHtmlAttrValuesList {customId, attrName}: that attribute of each of the element's items (the
// options of a list, else its children), in order.
handlers.GetHtmlAttrValuesList = onElement(function (element, command) {
  var items = element.list ? element.list.options : element.options || element.children;
  return {
    retCode: 1,
    values: Array.from(items, function (item) { return attr(item, command.attrName); })
  };
});
