// FindExtractRowSelector {customId}: the table that holds the element (root) and the selector of
// its rows.
handlers.FindExtractRowSelector = onElement(function (element, command) {
  var table = element.closest("table");
  return table ? { retCode: 1, root: idOf(command, table), rowSelector: "tr" } : { retCode: 0 };
});
