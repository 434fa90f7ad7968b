// JSON.stringify for pages in old Internet Explorer modes, which lack JSON; RunJS reports its
// result through it.
if (typeof JSON === 'undefined' || !JSON.stringify) {
    window.JSON = window.JSON || {};
    JSON.stringify = function (value) {
        var type = typeof value, parts = [], key, i;
        if (value === null || type === 'undefined' || type === 'function') {
            return 'null';
        }
        if (type === 'number') {
            return isFinite(value) ? String(value) : 'null';
        }
        if (type === 'boolean') {
            return String(value);
        }
        if (type === 'string' || value instanceof String) {
            return '"' + String(value).replace(/[\\"\u0000-\u001f]/g, function (c) {
                return '\\u' + ('000' + c.charCodeAt(0).toString(16)).slice(-4);
            }) + '"';
        }
        if (Object.prototype.toString.call(value) === '[object Array]') {
            for (i = 0; i < value.length; i++) {
                parts.push(JSON.stringify(value[i]));
            }
            return '[' + parts.join(',') + ']';
        }
        for (key in value) {
            if (Object.prototype.hasOwnProperty.call(value, key) && typeof value[key] !== 'undefined' && typeof value[key] !== 'function') {
                parts.push(JSON.stringify(key) + ':' + JSON.stringify(value[key]));
            }
        }
        return '{' + parts.join(',') + '}';
    };
}
