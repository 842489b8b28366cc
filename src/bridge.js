// 宿主桥（Bridge.cs）的网页端：window.ValbeRiaDesktop 的每个方法发一条 {__rpc, method, args}，
// 返回 Promise，由宿主回的 {__rpc, result} 或 {__rpc, err} 了结；宿主推送的
// {type: "update-result", result} 以 window 上的 "update-result" 事件（detail = result）送到网页。
(function () {
    var webview = window.chrome && window.chrome.webview;
    if (!webview || window.ValbeRiaDesktop) return;
    var seq = 0, pending = {};

    function call(method, args) {
        return new Promise(function (resolve, reject) {
            var id = ++seq;
            pending[id] = { resolve: resolve, reject: reject };
            webview.postMessage({ __rpc: id, method: method, args: args || [] });
        });
    }

    webview.addEventListener("message", function (e) {
        var msg = e.data;
        if (!msg) return;
        if (msg.type === "update-result") {
            window.dispatchEvent(new CustomEvent("update-result", { detail: msg.result }));
            return;
        }
        var p = pending[msg.__rpc];
        if (!p) return;
        delete pending[msg.__rpc];
        if ("err" in msg) p.reject(new Error(msg.err));
        else p.resolve(msg.result);
    });

    window.ValbeRiaDesktop = {
        activate: function () { return call("activate"); },
        saveAndOpen: function (name, mime, base64) { return call("saveAndOpen", [name, mime, base64]); },
        openDir: function () { return call("openDir"); },
        checkUpdate: function () { return call("checkUpdate"); },
        openDl: function () { return call("openDl"); }
    };
})();
