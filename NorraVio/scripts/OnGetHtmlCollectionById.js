// GetHtmlCollectionById {customId}: the customIds of the element's children.
handlers.GetHtmlCollectionById = onElement(function (element, command) {
  return {
    retCode: 1,
    children: Array.from(element.children, function (child) { return idOf(command, child); })
  };
});
