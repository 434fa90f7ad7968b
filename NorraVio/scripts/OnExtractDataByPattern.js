// ExtractDataByPattern {customId, isTable, columns}: the data under the element as {headers,
// grid}. A table gives its rows' cells, its head row as headers. Otherwise each column {name,
// itemSelector, attr} (columns is their JSON list) gives the attr (text by default) of what its
// itemSelector finds under the element, one per row; with no columns each child is a row.
handlers.ExtractDataByPattern = onElement(function (element, command) {
  if (command.isTable && element.rows) {
    var rows = Array.from(element.rows, function (row) {
      return Array.from(row.cells, function (cell) { return cell.innerText.trim(); });
    });
    return { retCode: 1, data: { headers: element.tHead ? rows.shift() : [], grid: rows } };
  }
  var columns = command.columns ? JSON.parse(command.columns) : [];
  if (!columns.length) {
    return {
      retCode: 1,
      data: { headers: [], grid: Array.from(element.children, function (child) { return [child.innerText.trim()]; }) }
    };
  }
  var values = columns.map(function (column) {
    return Array.from(element.querySelectorAll(column.itemSelector), function (item) {
      return attr(item, column.attr || "text");
    });
  });
  var grid = [];
  for (var i = 0; i < Math.max.apply(null, values.map(function (list) { return list.length; })); i++) {
    grid.push(values.map(function (list) { return i < list.length ? list[i] : ""; }));
  }
  return { retCode: 1, data: { headers: columns.map(function (column) { return column.name || ""; }), grid: grid } };
});
