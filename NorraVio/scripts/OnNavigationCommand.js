// NavigationCommand {command}: back, forward, reload or stop the page; isready answers retCode 1
// once the page has loaded, checktab once the tab is there.
var navigations = {
  back: function () { history.back(); },
  forward: function () { history.forward(); },
  reload: function () { location.reload(); },
  stop: function () { window.stop(); },
  isready: function () { return document.readyState === "complete"; },
  checktab: function () { return true; }
};

handlers.NavigationCommand = function (command) {
  var navigate = navigations[command.command];
  return { retCode: navigate && navigate() !== false ? 1 : 0 };
};
