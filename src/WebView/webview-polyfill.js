// Runs before the page's own scripts: makes sure window.chrome.webview.hostObjects exists, so the
// page reaches the host objects that MainWindow registers ("bluetooth" and "printHandler").
(function () {
    if (!window.chrome) window.chrome = {};
    if (!window.chrome.webview) window.chrome.webview = {};
    if (!window.chrome.webview.hostObjects) window.chrome.webview.hostObjects = {};
})();
