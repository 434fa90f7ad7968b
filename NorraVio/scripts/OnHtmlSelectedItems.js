// HtmlSelectedItems {customId, mode, itemText}: without itemText, the texts (mode 1: the indexes,
// 2: the values) of the selected options; with it, selects the options whose text contains it
// (mode 0), whose index is it (1) or whose value equals it (2). itemText may be a JSON list of them.
handlers.HtmlSelectedItems = onElement(function (element, command) {
  var options = Array.from(element.options || []);
  if (command.itemText === undefined || command.itemText === null) {
    return {
      retCode: 1,
      selectedItems: options.filter(function (option) { return option.selected; }).map(function (option) {
        return command.mode === 1 ? option.index : command.mode === 2 ? option.value : option.text;
      })
    };
  }
  var wanted = /^\s*\[/.test(command.itemText) ? JSON.parse(command.itemText) : [command.itemText];
  options.forEach(function (option) {
    option.selected = wanted.some(function (text) {
      return command.mode === 1 ? String(option.index) === String(text) : command.mode === 2 ? option.value === text : option.text.indexOf(text) >= 0;
    });
  });
  element.dispatchEvent(new Event("change", { bubbles: true }));
  return { retCode: 1 };
});
