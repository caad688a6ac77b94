// Stands in for the WebView2 control's window.chrome.webview: posts to the loopback stand-in and
// delivers what PostWebMessageAsJson sends as 'message' events (server-sent events).
(function () {
  var target = new EventTarget(), base = '/__webview2/';
  var events = new EventSource(base + 'events');
  // Posts wait for the event stream, so the answer to the first one is not missed.
  var queue = new Promise(function (r) { events.addEventListener('open', r, { once: true }); });
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (m) {
      var body = JSON.stringify(m);
      queue = queue.then(function () { return fetch(base + 'post', { method: 'POST', body: body }); }).catch(function () {});
    },
    addEventListener: target.addEventListener.bind(target),
    removeEventListener: target.removeEventListener.bind(target)
  };
  events.onmessage = function (e) {
    target.dispatchEvent(new MessageEvent('message', { data: JSON.parse(e.data) }));
  };
  // New windows go to the host first (NewWindowRequested); the page opens them only if it did not handle them.
  function ask(uri) {
    return fetch(base + 'newwindow', { method: 'POST', body: uri }).then(function (r) { return r.text(); })
      .then(function (h) { return h === 'handled'; }, function () { return false; });
  }
  var open = window.open.bind(window);
  window.open = function (uri) { var a = arguments; ask(new URL(uri, location.href).href).then(function (h) { if (!h) open.apply(window, a); }); return null; };
  document.addEventListener('click', function (e) {
    var a = e.target.closest && e.target.closest('a[target=_blank]');
    if (!a || e.defaultPrevented) return;
    e.preventDefault();
    ask(a.href).then(function (h) { if (!h) open(a.href, '_blank'); });
  });
})();
