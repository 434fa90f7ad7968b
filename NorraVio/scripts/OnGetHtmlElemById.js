// GetHtmlElemById {tagName, attrMap, index, parentCustomId}: the index-th (from 1) element with
// that tag whose attributes in attrMap all match, inside the parent's element or else the page.
handlers.GetHtmlElemById = function (command) {
  if (document.readyState === "loading") return { retCode: 0, isDocumentReady: 0 };
  var scope = command.parentCustomId ? elementOf(command.parentCustomId) : document;
  var element = scope && find(scope, command.tagName, command.attrMap)[(command.index || 1) - 1];
  return element ? { retCode: 1, isDocumentReady: 1, customId: idOf(command, element) } : { retCode: 0, isDocumentReady: 1 };
};
