// Browser behaviour of the project WBS page: saved layout, table/timeline scroll sync, drag
// resizes that report whole pixels to .NET (which clamps them), and the context menu.
(function () {
    "use strict";

    const layoutKey = "facadepm.wbs.layout";
    let page = null;
    let listeners = null;

    // Follows one mouse drag started by a .NET mousedown; value(e) is sent at most once a frame and
    // only when it changed. A release before the first move ends the drag at once.
    function drag(dotNet, method, args, value, cursor) {
        let last = null, frame = 0, pending = null;
        document.body.classList.add("fpm-resizing");
        document.body.style.cursor = cursor;
        const flush = () => {
            frame = 0;
            if (pending === null || pending === last) return;
            last = pending;
            dotNet.invokeMethodAsync(method, ...args, pending).catch(() => { });
        };
        const move = e => {
            if (e.buttons === 0) { up(); return; }
            e.preventDefault();
            pending = Math.round(value(e));
            if (!frame) frame = requestAnimationFrame(flush);
        };
        const up = () => {
            document.removeEventListener("mousemove", move);
            document.removeEventListener("mouseup", up);
            document.body.classList.remove("fpm-resizing");
            document.body.style.cursor = "";
            if (frame) cancelAnimationFrame(frame);
            flush();
        };
        document.addEventListener("mousemove", move);
        document.addEventListener("mouseup", up);
    }

    window.facadePmProjectWbs = {
        getLayoutPreferences() {
            try { return JSON.parse(localStorage.getItem(layoutKey) || "null"); } catch { return null; }
        },

        saveLayoutPreferences(preferences) {
            try { localStorage.setItem(layoutKey, JSON.stringify(preferences)); } catch { /* storage off */ }
        },

        // Outside click or Escape closes the context menu. Calling it again only swaps the .NET
        // reference.
        initialize(dotNet) {
            page = dotNet;
            if (listeners) return;
            const close = () => { if (page) page.invokeMethodAsync("CloseContextMenuFromJs").catch(() => { }); };
            listeners = {
                mousedown: e => {
                    const menu = document.getElementById("project-wbs-context-menu");
                    if (menu && !menu.contains(e.target)) close();
                },
                keydown: e => { if (e.key === "Escape" && document.getElementById("project-wbs-context-menu")) close(); }
            };
            document.addEventListener("mousedown", listeners.mousedown, true);
            document.addEventListener("keydown", listeners.keydown);
        },

        // The table and timeline panes scroll together vertically. Panes re-rendered by Blazor are
        // wired again; wired ones are left alone.
        refreshScrollSync() {
            const table = document.getElementById("project-wbs-table-pane");
            const timeline = document.getElementById("project-wbs-timeline-pane");
            if (!table || !timeline) return;
            let syncing = false;
            const pair = (source, target) => {
                if (source.dataset.wbsScrollSync) return;
                source.dataset.wbsScrollSync = "true";
                source.addEventListener("scroll", () => {
                    const other = document.getElementById(target);
                    if (syncing || !other || other.scrollTop === source.scrollTop) return;
                    syncing = true;
                    other.scrollTop = source.scrollTop;
                    requestAnimationFrame(() => { syncing = false; });
                });
            };
            pair(table, "project-wbs-timeline-pane");
            pair(timeline, "project-wbs-table-pane");
            if (timeline.scrollTop !== table.scrollTop) timeline.scrollTop = table.scrollTop;
        },

        dispose() {
            if (listeners) {
                document.removeEventListener("mousedown", listeners.mousedown, true);
                document.removeEventListener("keydown", listeners.keydown);
            }
            listeners = null;
            page = null;
        },

        startColumnResize(dotNet, key, clientX, startWidth) {
            drag(dotNet, "SetColumnWidthFromJs", [key], e => startWidth + e.clientX - clientX, "col-resize");
        },

        startVerticalResize(dotNet, clientX) {
            const pane = document.getElementById("project-wbs-table-pane");
            const start = pane ? pane.getBoundingClientRect().width : 900;
            drag(dotNet, "SetLayoutDimensionFromJs", ["LeftPane"], e => start + e.clientX - clientX, "col-resize");
        },

        // The splitter sits above the details panel, so dragging up makes the panel taller.
        startHorizontalResize(dotNet, clientY) {
            const panel = document.querySelector("#project-wbs-workspace .fpm-wbs-detail-panel");
            const start = panel ? panel.getBoundingClientRect().height : 190;
            drag(dotNet, "SetLayoutDimensionFromJs", ["DetailHeight"], e => start - (e.clientY - clientY), "row-resize");
        },

        startTimelineScaleResize(dotNet, clientX, monthWidth) {
            drag(dotNet, "SetLayoutDimensionFromJs", ["TimelineMonth"], e => monthWidth + e.clientX - clientX, "col-resize");
        },

        // Keeps the rendered menu inside the viewport with an 8 px margin.
        positionContextMenu(clientX, clientY) {
            const menu = document.getElementById("project-wbs-context-menu");
            const width = menu ? menu.offsetWidth : 0, height = menu ? menu.offsetHeight : 0;
            const x = Math.max(8, Math.min(clientX, window.innerWidth - width - 8));
            const y = Math.max(8, Math.min(clientY, window.innerHeight - height - 8));
            return { x, y };
        }
    };
})();
