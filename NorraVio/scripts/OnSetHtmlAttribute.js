// SetHtmlAttribute {customId, attrName, attrValue}: sets the attribute; value sets a field's value,
// and on the page's root element cookie and title set the page's cookie (an empty one expires each
// of its cookies) and its title.
handlers.SetHtmlAttribute = onElement(function (element, command) {
  var name = String(command.attrName).toLowerCase(), page = element === document.documentElement;
  if (page && name === "cookie" && !command.attrValue) document.cookie.split(";").forEach(function (pair) {
    location.pathname.split("/").forEach(function (part, i, parts) {
      document.cookie = pair.split("=")[0].trim() + "=; expires=Thu, 01 Jan 1970 00:00:00 GMT; path=" + (parts.slice(0, i + 1).join("/") || "/");
    });
  });
  else if (page && name === "cookie") document.cookie = command.attrValue;
  else if (page && name === "title") document.title = command.attrValue;
  else if (name === "value") element.value = command.attrValue;
  else element.setAttribute(command.attrName, command.attrValue);
  return { retCode: 1 };
});
