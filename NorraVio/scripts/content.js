// The extension's side in a page, put there by background.js with the On*.js handlers: each
// handler is handlers.<commandName>(command) and returns the answer, retCode 1 when it did its
// work. An element's customId is "windowId|tabId|n", n its place in elements; "" and "0" name the
// page's root element. Coordinates and rectangles are the screen's, in pixels.
var handlers = {};
var elements = [document.documentElement];

function idOf(command, element) {
  var n = elements.indexOf(element);
  if (n < 0) n = elements.push(element) - 1;
  return command.windowId + "|" + command.tabId + "|" + n;
}

function elementOf(customId) {
  return elements[String(customId || "0").split("|").pop()] || null;
}

// A handler of a command on the element that its customId names.
function onElement(handler) {
  return function (command) {
    var element = elementOf(command.customId);
    return element ? handler(element, command) : { retCode: 0 };
  };
}

// The page's top left corner on the screen, in CSS pixels.
function pageOrigin() {
  return "mozInnerScreenX" in window ? [window.mozInnerScreenX, window.mozInnerScreenY] : [screenX, screenY + outerHeight - innerHeight];
}

function pagePoint(x, y) {
  var origin = pageOrigin(), scale = devicePixelRatio;
  return [x / scale - origin[0], y / scale - origin[1]];
}

function screenRect(rect) {
  var origin = pageOrigin(), scale = devicePixelRatio;
  return {
    x: Math.round((rect.left + origin[0]) * scale),
    y: Math.round((rect.top + origin[1]) * scale),
    width: Math.round(rect.width * scale),
    height: Math.round(rect.height * scale)
  };
}

// Attribute names that stand for what the page shows rather than for an HTML attribute; those
// of the page itself stand for it on the page's root element only.
var pageAttributes = ["url", "title", "cookie"];
var shownAttributes = {
  tag: function (element) { return element.tagName; },
  url: function () { return location.href; },
  title: function () { return document.title; },
  cookie: function () { return document.cookie; },
  outerhtml: function (element) { return element.outerHTML; },
  innerhtml: function (element) { return element.innerHTML; },
  text: function (element) { return element.innerText; },
  innertext: function (element) { return element.innerText; },
  value: function (element) { return element.value; },
  checked: function (element) { return String(!!element.checked); }
};

function attr(element, name) {
  var key = String(name).toLowerCase(), shown = shownAttributes[key];
  return shown && (pageAttributes.indexOf(key) < 0 || element === document.documentElement) ? shown(element) : element.getAttribute(name);
}

function attributes(element) {
  var map = {};
  Array.from(element.attributes).forEach(function (attribute) {
    map[attribute.name] = attribute.value;
  });
  return map;
}

// The elements with that tag inside scope (a page or an element) whose attributes in attrMap all
// match, in the page's order.
function find(scope, tagName, attrMap) {
  return Array.from(scope.querySelectorAll(tagName || "*")).filter(function (element) {
    return Object.keys(attrMap || {}).every(function (name) {
      return name === "tag" || String(attr(element, name)) === String(attrMap[name]);
    });
  });
}

// The element's pieces of text that are not blank, each with its rectangle in the page.
function textPieces(element) {
  var pieces = [], walker = document.createTreeWalker(element, NodeFilter.SHOW_TEXT);
  for (var node = walker.nextNode(); node; node = walker.nextNode()) {
    if (!node.nodeValue.trim()) continue;
    var range = document.createRange();
    range.selectNodeContents(node);
    pieces.push({ text: node.nodeValue, rect: range.getBoundingClientRect() });
  }
  return pieces;
}

chrome.runtime.onMessage.addListener(function (command, sender, sendResponse) {
  var handler = handlers[command.commandName];
  try {
    sendResponse(handler ? handler(command) : { retCode: 0 });
  } catch (e) {
    sendResponse({ retCode: 0, error: String(e) });
  }
});
