// IgnoreNextKeystrokeEvent: the page does not see the next key that is pressed.
handlers.IgnoreNextKeystrokeEvent = function () {
  ["keydown", "keypress", "keyup"].forEach(function (type) {
    window.addEventListener(type, function (event) {
      event.stopImmediatePropagation();
      event.preventDefault();
    }, { capture: true, once: true });
  });
  return { retCode: 1 };
};
