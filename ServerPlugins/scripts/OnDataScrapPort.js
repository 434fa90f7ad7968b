// Data scraping in an Internet Explorer page: IEScrap runs this script in the element's frame and
// calls one of its functions with IEPort's cache ids. Each answers with a JSON string, retCode 1
// when it did its work. A cache id is read as the element's path below the document element, the
// index of each step among its parent's element children joined by "." ("" is the document
// element itself).
function elementOf(cacheId) {
  var element = document.documentElement, steps = cacheId ? String(cacheId).split(".") : [];
  for (var i = 0; element && i < steps.length; i++) element = element.children[+steps[i]];
  return element || null;
}

function cacheIdOf(element) {
  var steps = [];
  for (; element !== document.documentElement; element = element.parentNode) {
    for (var i = 0; element.parentNode.children[i] !== element; i++);
    steps.unshift(i);
  }
  return steps.join(".");
}

function textOf(element) {
  return (element.innerText || "").replace(/^\s+|\s+$/g, "");
}

// The elements under root that a "tag > tag > …" path names, one child step at a time.
function itemsOf(root, itemSelector) {
  var items = [root], tags = itemSelector.split(" > ");
  for (var t = 0; t < tags.length; t++) {
    var next = [];
    for (var i = 0; i < items.length; i++) {
      for (var c = 0; c < items[i].children.length; c++) {
        if (items[i].children[c].tagName.toLowerCase() === tags[t]) next.push(items[i].children[c]);
      }
    }
    items = next;
  }
  return items;
}

// From two samples of like items: the element that holds both (rootCustomId) and the path from it
// down to such items (itemSelector), which a column of OnExtractDataByPattern takes.
function OnFindExtractPattern(cacheId1, cacheId2) {
  var element = elementOf(cacheId1), other = elementOf(cacheId2);
  if (!element) return JSON.stringify({ retCode: 0, status: 1001 });
  if (!other) return JSON.stringify({ retCode: 0, status: 1002 });
  var root = element.parentNode;
  while (root !== document.documentElement && !root.contains(other)) root = root.parentNode;
  var tags = [];
  for (var node = element; node !== root; node = node.parentNode) tags.unshift(node.tagName.toLowerCase());
  return JSON.stringify({ retCode: 1, rootCustomId: cacheIdOf(root), itemSelector: tags.join(" > ") });
}

// The data under the element as {headers, grid}. A table (extractTable) gives its rows' cells,
// its head row as headers. Otherwise each column {name, itemSelector, attr} (columns is their
// JSON list) gives the attribute attr (the text by default) of each item its itemSelector finds,
// one per row; with no columns each child is a row.
function OnExtractDataByPattern(cacheId, extractTable, columns) {
  var element = elementOf(cacheId), grid = [], headers = [];
  if (!element) return JSON.stringify({ retCode: 0 });
  if (extractTable && element.rows) {
    for (var r = 0; r < element.rows.length; r++) {
      var cells = [];
      for (var c = 0; c < element.rows[r].cells.length; c++) cells.push(textOf(element.rows[r].cells[c]));
      grid.push(cells);
    }
    if (element.tHead) headers = grid.shift();
    return JSON.stringify({ retCode: 1, data: { headers: headers, grid: grid } });
  }
  columns = columns ? JSON.parse(columns) : [];
  if (!columns.length) {
    for (var i = 0; i < element.children.length; i++) grid.push([textOf(element.children[i])]);
    return JSON.stringify({ retCode: 1, data: { headers: headers, grid: grid } });
  }
  for (var k = 0; k < columns.length; k++) {
    var items = itemsOf(element, columns[k].itemSelector);
    headers.push(columns[k].name || "");
    for (var n = 0; n < items.length; n++) {
      grid[n] = grid[n] || [];
      grid[n][k] = !columns[k].attr || columns[k].attr === "text" ? textOf(items[n]) : items[n].getAttribute(columns[k].attr);
    }
  }
  for (var g = 0; g < grid.length; g++) {
    for (var col = 0; col < columns.length; col++) if (grid[g][col] === undefined) grid[g][col] = "";
  }
  return JSON.stringify({ retCode: 1, data: { headers: headers, grid: grid } });
}
