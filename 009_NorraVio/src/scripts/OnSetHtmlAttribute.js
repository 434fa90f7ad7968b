// SetHtmlAttribute {customId, attrName, attrValue}: sets the attribute; cookie, title and value
// set the page's cookie, its title and a field's value.
handlers.SetHtmlAttribute = onElement(function (element, command) {
  var name = String(command.attrName).toLowerCase();
  if (name === "cookie") document.cookie = command.attrValue;
  else if (name === "title") document.title = command.attrValue;
  else if (name === "value") element.value = command.attrValue;
  else element.setAttribute(command.attrName, command.attrValue);
  return { retCode: 1 };
});
