// WriteTextHtmlElem {customId, text, append}: writes the text into a field or an editable element
// (after what is there when append), with the input and change events that typing gives.
handlers.WriteTextHtmlElem = onElement(function (element, command) {
  element.focus();
  if (element.isContentEditable) element.innerText = (command.append ? element.innerText : "") + command.text;
  else element.value = (command.append ? element.value : "") + command.text;
  element.dispatchEvent(new Event("input", { bubbles: true }));
  element.dispatchEvent(new Event("change", { bubbles: true }));
  return { retCode: 1 };
});
