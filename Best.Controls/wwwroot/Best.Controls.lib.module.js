// The browser calls the shared controls make (ExitGuard, ReportFilterBar, ValidationSummaryBox,
// GridToolbar), in their plainest working form. Blazor loads this file by itself (a library's
// JavaScript initializer), so the functions exist before any control calls them.

// "Leave this page?" while an ExitGuard is on the page.
function askBeforeLeaving(e) {
    e.preventDefault();
    e.returnValue = '';
}

window.exitGuard = {
    enable() { window.addEventListener('beforeunload', askBeforeLeaving); },
    disable() { window.removeEventListener('beforeunload', askBeforeLeaving); }
};

// Keyboard for a form area: Ctrl+S presses its save button, Escape its reset button, and Enter in a
// single-line field moves to the next field.
window.formKeyboard = window.formKeyboard || {};
window.formKeyboard.init = function (rootId, saveSelector, resetSelector) {
    const root = document.getElementById(rootId);
    if (!root || root.dataset.formKeyboard) return;
    root.dataset.formKeyboard = '1';
    const press = selector => {
        const button = selector && root.querySelector(selector);
        if (button && !button.disabled) { button.click(); return true; }
        return false;
    };
    root.addEventListener('keydown', e => {
        if ((e.ctrlKey || e.metaKey) && e.key.toLowerCase() === 's') {
            if (press(saveSelector)) e.preventDefault();
        } else if (e.key === 'Escape') {
            press(resetSelector);
        } else if (e.key === 'Enter' && e.target.matches('input:not([type=checkbox]):not([type=file])')) {
            const fields = [...root.querySelectorAll('input, select, textarea')]
                .filter(f => !f.disabled && !f.readOnly && f.type !== 'hidden' && f.offsetParent !== null && f.tabIndex >= 0);
            const next = fields[fields.indexOf(e.target) + 1];
            if (next) { e.preventDefault(); next.focus(); }
        }
    });
};

// A validation summary line focuses the field it is about (an element id or a selector).
window.formValidation = {
    focusElement(target) {
        const element = document.getElementById(target) || document.querySelector(target);
        if (!element) return;
        const field = element.matches('input, select, textarea') ? element : element.querySelector('input, select, textarea') || element;
        field.scrollIntoView({ block: 'center' });
        field.focus();
    }
};

// The grid toolbar's search button puts the caret in its search box once it is drawn.
window.gridToolbar = {
    focusSearchBox() {
        setTimeout(() => {
            const boxes = [...document.querySelectorAll('.grid-search-box input')].filter(b => b.offsetParent !== null);
            if (boxes.length) { boxes[0].focus(); boxes[0].select(); }
        }, 0);
    }
};

export function beforeWebStart() { }
