// The extension's background side. Its loader asks the message host for LoadScripts and runs this
// script as new Function("port", "scripts", code)(port, scripts): port is the native-messaging
// port of the host, scripts the host's answer. The host's commands come with a requestId and are
// answered with that returnId; the browser's own commands run here, the others run in the tab's
// page through content.js and the On*.js handlers, which are put into a page the first time it
// gets a command.
var lastRequestId = 0;
var pageScripts = [scripts.content].concat(Object.keys(scripts).filter(function (name) {
  return /^On\w+\.js$/.test(name);
}).map(function (name) {
  return scripts[name];
})).join("\n");

function request(message) {
  message.requestId = ++lastRequestId;
  port.postMessage(message);
}

function registerWindow(window) {
  request({ commandName: "RegisterNewlyCreatedWindowId", windowId: window.id });
}

function registerWindows() {
  chrome.windows.getAll({}, function (windows) {
    windows.forEach(registerWindow);
  });
}

function toPage(command, done) {
  chrome.tabs.get(command.tabId, function (tab) {
    if (!tab) return done({ retCode: 0 });
    command.windowId = tab.windowId;
    chrome.tabs.sendMessage(tab.id, command, function (answer) {
      if (answer !== undefined) return done(answer);
      chrome.tabs.executeScript(tab.id, { code: pageScripts }, function () {
        chrome.tabs.sendMessage(tab.id, command, function (answer) {
          done(answer || { retCode: 0 });
        });
      });
    });
  });
}

function found(tab) {
  return { retCode: tab ? 1 : 0 };
}

var browserCommands = {
  OnBridgeChanged: registerWindows,
  IsPluginReady: function (command, done) {
    done({ retCode: 1, ready: true });
  },
  GetActiveTabId: function (command, done) {
    var query = command.windowId > 0 ? { active: true, windowId: command.windowId } : { active: true, lastFocusedWindow: true };
    chrome.tabs.query(query, function (tabs) {
      done(tabs && tabs.length ? { retCode: 1, tabId: tabs[0].id } : { retCode: 0 });
    });
  },
  GetWindowIdForTabId: function (command, done) {
    chrome.tabs.get(command.tabId, function (tab) {
      done({ retCode: tab ? 1 : 0, windowId: tab ? tab.windowId : -1 });
    });
  },
  CreateTab: function (command, done) {
    chrome.tabs.create({ url: command.url || undefined, active: command.active !== false }, function (tab) {
      done({ success: !!tab, tabId: tab ? tab.id : -1 });
    });
  },
  CloseTab: function (command, done) {
    chrome.tabs.remove(command.tabIds, function () {
      done({ success: !chrome.runtime.lastError });
    });
  },
  Navigate: function (command, done) {
    chrome.tabs.update(command.tabId, { url: command.url }, function (tab) {
      done(found(tab));
    });
  },
  UpdateTab: function (command, done) {
    chrome.tabs.update(command.tabId, { active: command.active }, function (tab) {
      done(found(tab));
    });
  },
  UpdateWindow: function (command, done) {
    var change = {};
    ["focused", "state", "width", "height"].forEach(function (name) {
      if (name in command) change[name] = command[name];
    });
    chrome.windows.update(command.windowId, change, function (window) {
      done(found(window));
    });
  },
  // url and title match when the tab's contain them; the answer lists the tabs' ids.
  QueryTab: function (command, done) {
    chrome.tabs.query({}, function (tabs) {
      done({
        retCode: 1,
        tabs: tabs.filter(function (tab) {
          return tab.url.indexOf(command.url || "") >= 0 && (command.title === undefined || tab.title.indexOf(command.title) >= 0);
        }).map(function (tab) {
          return tab.id;
        })
      });
    });
  }
};

// GetHtmlElemById with tabId -1 looks for a tab, not an element: the index-th (from 1) whose url
// contains attrMap.url; its id comes back as the customId.
function findTab(command, done) {
  var url = (command.attrMap && command.attrMap.url) || "";
  chrome.tabs.query({}, function (tabs) {
    var tab = tabs.filter(function (tab) {
      return tab.url.indexOf(url) >= 0;
    })[(command.index || 1) - 1];
    done(tab ? { retCode: 1, isDocumentReady: 1, customId: String(tab.id) } : { retCode: 0, isDocumentReady: 1 });
  });
}

port.onMessage.addListener(function (message) {
  if (message.returnId) return;
  var run = message.commandName === "GetHtmlElemById" && message.tabId === -1 ? findTab : browserCommands[message.commandName] || toPage;
  run(message, function (answer) {
    answer.returnId = message.requestId;
    port.postMessage(answer);
  });
});

chrome.windows.onCreated.addListener(registerWindow);
chrome.windows.onRemoved.addListener(function (windowId) {
  request({ commandName: "UnregisterWindowId", windowId: windowId });
});
registerWindows();
