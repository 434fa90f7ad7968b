// GetHtmlSelector {customId, anchorCustomId}: the element's selector, the steps {tag, id, idx}
// from the root down to it; GetHtmlElemById finds each step again inside the element of the step
// before (idx counts from 0 and is left out at 0). With an anchor, the steps lead to the nearest
// element that holds both the anchor and the element, then straight to the element.
handlers.GetHtmlSelector = onElement(function (element, command) {
  var chain = [];
  for (var ancestor = element; ancestor; ancestor = ancestor.parentElement) chain.unshift(ancestor);
  var root = command.anchorCustomId ? elementOf(command.anchorCustomId) : null;
  while (root && !root.contains(element)) root = root.parentElement;
  if (root && root !== element) chain = chain.slice(0, chain.indexOf(root) + 1).concat([element]);
  var scope = document;
  var selector = chain.map(function (node) {
    var step = { tag: node.tagName };
    if (node.id) step.id = node.id;
    var idx = find(scope, step.tag, step).indexOf(node);
    if (idx > 0) step.idx = idx;
    scope = node;
    return step;
  });
  return { retCode: 1, selector: selector };
});
