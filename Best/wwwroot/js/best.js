// The browser calls the site's line editors make, in their plainest working form: a document's lines
// (a table of rows with fields) moved through by keyboard, a barcode scan box, and Alt+1..9 for the open
// sale bills.
(() => {
    const fieldsOf = element => [...element.querySelectorAll('input, select, textarea')]
        .filter(f => !f.disabled && !f.readOnly && f.type !== 'hidden' && f.type !== 'file' && f.offsetParent !== null);

    const rowsOf = root => [...root.querySelectorAll('tbody tr')];

    const focusIn = element => {
        const field = element && fieldsOf(element)[0];
        if (field) { field.focus(); if (field.select) field.select(); }
    };

    const rootOf = idOrSelector => document.getElementById(idOrSelector) || document.querySelector(idOrSelector);

    window.documentLines = {
        // Enter in a line's field goes to the next field; past the last one a new line is added.
        init(rootId) {
            const root = rootOf(rootId);
            if (!root || root.dataset.documentLines) return;
            root.dataset.documentLines = '1';
            root.addEventListener('keydown', e => {
                if (e.key !== 'Enter' || e.ctrlKey || e.altKey || !e.target.matches('input:not([type=checkbox]), select')) return;
                const fields = fieldsOf(root);
                const next = fields[fields.indexOf(e.target) + 1];
                e.preventDefault();
                e.stopPropagation();
                if (next) { next.focus(); if (next.select) next.select(); }
                else window.documentLines.addLineIn(rootId);
            });
        },
        // The caret into the last line (after one was added).
        focusLastRow(rootId) {
            setTimeout(() => {
                const root = rootOf(rootId);
                const rows = root ? rowsOf(root) : [];
                focusIn(rows[rows.length - 1]);
            }, 0);
        },
        // The caret into the line at the index.
        focusRowAt(selector, index) {
            setTimeout(() => {
                const root = rootOf(selector);
                focusIn(root ? rowsOf(root)[index] : null);
            }, 0);
        },
        // Presses the lines' add button, then puts the caret in the new last line.
        addLineIn(selector) {
            const root = rootOf(selector);
            const scope = root && (root.closest('form, .form-pane-content') || root.parentElement);
            const button = root && (root.querySelector('.add-row-btn') || (scope && scope.querySelector('.add-row-btn')));
            if (!button) return;
            button.click();
            setTimeout(() => window.documentLines.focusLastRow(selector), 50);
        },
        // Enter in the scan box (id <root>-scan) hands the scanned code to the editor.
        initScan(rootId, editor) {
            const box = document.getElementById(rootId + '-scan');
            if (!box || box.dataset.scan) return;
            box.dataset.scan = '1';
            box.addEventListener('keydown', e => {
                if (e.key !== 'Enter') return;
                e.preventDefault();
                e.stopPropagation();
                const code = box.value.trim();
                if (code) editor.invokeMethodAsync('Scan', code);
            });
        },
        // Alt+1..Alt+9 open the bill in that tab; false when the tabs are not on the page.
        initBillTabs(tabsId, page) {
            if (!document.getElementById(tabsId)) return false;
            if (window.documentLines.billKeys) document.removeEventListener('keydown', window.documentLines.billKeys);
            window.documentLines.billKeys = e => {
                if (!e.altKey || e.ctrlKey || !/^[1-9]$/.test(e.key) || !document.getElementById(tabsId)) return;
                e.preventDefault();
                page.invokeMethodAsync('GoToBill', Number(e.key));
            };
            document.addEventListener('keydown', window.documentLines.billKeys);
            return true;
        }
    };
})();
