// Stands in for the DevExpress Blazor client script: loaded by Blazor itself (a library's JavaScript
// initializer), it adds the stand-in's style sheet to the page and offers the few browser calls the
// components make: place a drop-down under its target, move focus into a popup, open a file picker from
// an outside button, download a file the server made, scroll a document to a paragraph.
const base = new URL('.', import.meta.url).href;

function addStyles() {
    if (document.querySelector('link[data-dxs]')) return;
    const link = document.createElement('link');
    link.rel = 'stylesheet';
    link.href = base + 'dx-stub.css';
    link.dataset.dxs = '1';
    document.head.appendChild(link);
}

window.dxStub = {
    placeBelow(element, targetSelector, above) {
        const target = document.querySelector(targetSelector);
        if (!element || !target) return;
        const r = target.getBoundingClientRect();
        element.style.left = Math.max(0, Math.min(r.left, window.innerWidth - element.offsetWidth - 4)) + 'px';
        element.style.top = (above ? r.top - element.offsetHeight : r.bottom + 2) + 'px';
    },
    columnOrder(element) {
        return element ? [...element.querySelectorAll('[data-dxs-col]')].map(e => e.dataset.dxsCol) : [];
    },
    focusIn(element) {
        if (!element) return;
        const field = element.querySelector('input:not([type=hidden]):not([disabled]), select, textarea');
        (field || element).focus();
    },
    async download(fileName, streamReference, type) {
        const buffer = await streamReference.arrayBuffer();
        const url = URL.createObjectURL(new Blob([buffer], { type: type || 'application/octet-stream' }));
        const a = document.createElement('a');
        a.href = url;
        a.download = fileName;
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(() => URL.revokeObjectURL(url), 10000);
    },
    async openPdf(streamReference) {
        const buffer = await streamReference.arrayBuffer();
        const url = URL.createObjectURL(new Blob([buffer], { type: 'application/pdf' }));
        window.open(url, '_blank');
    },
    scrollToId(id) {
        const element = document.getElementById(id);
        if (element) element.scrollIntoView({ block: 'start', behavior: 'smooth' });
    }
};

// A button matching a file input's data-dxs-external-select opens that input's picker.
document.addEventListener('click', e => {
    for (const input of document.querySelectorAll('input[type=file][data-dxs-external-select]')) {
        if (e.target.closest && e.target.closest(input.dataset.dxsExternalSelect)) {
            input.click();
            return;
        }
    }
});

export function beforeWebStart() { addStyles(); }
// Blazor's enhanced navigation brings the head in line with the next page's, dropping the added sheet:
// it is added again after each such load.
export function afterWebStarted(blazor) { addStyles(); blazor.addEventListener('enhancedload', addStyles); }
export function beforeStart() { addStyles(); }
export function afterStarted() { addStyles(); }
