// FindExtractPattern {customId, customId2}: from two samples of like items, the element that holds
// both (rootCustomId) and the selector that finds such items under it (itemSelector), which a
// column of ExtractDataByPattern takes.
handlers.FindExtractPattern = onElement(function (element, command) {
  var other = elementOf(command.customId2);
  var root = element.parentElement;
  while (root && other && !root.contains(other)) root = root.parentElement;
  if (!root || !other) return { retCode: 0 };
  var tags = [];
  for (var node = element; node !== root; node = node.parentElement) tags.unshift(node.tagName.toLowerCase());
  return { retCode: 1, rootCustomId: idOf(command, root), itemSelector: ":scope > " + tags.join(" > ") };
});
