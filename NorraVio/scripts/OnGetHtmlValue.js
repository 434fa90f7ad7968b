// GetHtmlValue {customId}: the value of a form field, else the element's text.
handlers.GetHtmlValue = onElement(function (element) {
  return { retCode: 1, value: /^(INPUT|TEXTAREA|SELECT)$/.test(element.tagName) ? element.value : element.innerText };
});
