// The browser calls the framework's screens make, in their plainest working form. Blazor loads this
// file by itself (a library's JavaScript initializer).

// Puts the caret in a form: in the element named (an id), else in the first field of the root that
// can take input.
window.formKeyboard = window.formKeyboard || {};
window.formKeyboard.focusFirstField = function (rootId, elementId) {
    setTimeout(() => {
        const root = document.getElementById(rootId) || document;
        let field = elementId ? document.getElementById(elementId) : null;
        if (field && !field.matches('input, select, textarea')) field = field.querySelector('input, select, textarea');
        if (!field) {
            field = [...root.querySelectorAll('input, select, textarea')]
                .find(f => !f.disabled && !f.readOnly && f.type !== 'hidden' && f.type !== 'file' && f.offsetParent !== null
                    && !f.closest('[data-vk-skip-autofocus]'));
        }
        if (field) { field.focus(); if (field.select) field.select(); }
    }, 0);
};

// Saves a file the server made: from a stream reference (with its type), or from a URL.
window.vkDownload = {
    async save(fileName, source, type) {
        let url = source;
        if (source && typeof source.arrayBuffer === 'function') {
            const buffer = await source.arrayBuffer();
            url = URL.createObjectURL(new Blob([buffer], { type: type || 'application/octet-stream' }));
        }
        const a = document.createElement('a');
        a.href = url;
        a.download = fileName || '';
        document.body.appendChild(a);
        a.click();
        a.remove();
        if (url !== source) setTimeout(() => URL.revokeObjectURL(url), 10000);
    }
};

export function beforeWebStart() { }
