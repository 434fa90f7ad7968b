// InjectAndRunJs {customId, jsCode, input}: runs jsCode in the page; when it is a function, it is
// called with (element, input, tabId). Its value comes back as result; a script that throws
// gives isScriptErr 1 and the error as result.
handlers.InjectAndRunJs = onElement(function (element, command) {
  try {
    var value;
    try {
      value = (0, eval)("(" + command.jsCode + ")");
    } catch (e) {
      if (!(e instanceof SyntaxError)) throw e;
      value = (0, eval)(command.jsCode);
    }
    if (typeof value === "function") value = value(element, command.input, command.tabId);
    return { retCode: 1, isScriptErr: 0, result: value === undefined ? null : value };
  } catch (e) {
    return { retCode: 1, isScriptErr: 1, result: String(e) };
  }
});
