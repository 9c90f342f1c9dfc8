// Browser behaviour of the projects register, the workspace notes column and the activity log
// panel. Every initialize is idempotent: listeners are delegated from the document, so rows and
// panels that Blazor re-renders keep working.
(function () {
    "use strict";

    const clamp = (value, min, max) => Math.max(min, Math.min(max, value));
    const store = {
        get: key => { try { return Number(localStorage.getItem(key)) || null; } catch { return null; } },
        set: (key, value) => { try { localStorage.setItem(key, String(Math.round(value))); } catch { /* storage off */ } }
    };

    // Tracks one pointer drag; onMove gets the pointer event, onEnd runs once on release (or on the
    // first move without a pressed button, when the release came before a late .NET call).
    function drag(handle, pointerId, onMove, onEnd) {
        try { if (pointerId !== undefined && handle) handle.setPointerCapture(pointerId); } catch { /* pointer already gone */ }
        document.body.classList.add("fpm-resizing");
        const move = e => { if (e.buttons === 0) { up(); return; } e.preventDefault(); onMove(e); };
        const up = () => {
            document.removeEventListener("pointermove", move);
            document.removeEventListener("pointerup", up);
            document.removeEventListener("pointercancel", up);
            document.body.classList.remove("fpm-resizing");
            if (onEnd) onEnd();
        };
        document.addEventListener("pointermove", move);
        document.addEventListener("pointerup", up);
        document.addEventListener("pointercancel", up);
    }

    // Projects register: table and timeline scroll together vertically; two splitters resize the
    // register against the timeline and the register area against the selected-project panel.
    window.facadePmProjects = {
        initialize(workspaceId) {
            const workspace = document.getElementById(workspaceId);
            if (!workspace || workspace.dataset.projectsInitialized) return;
            workspace.dataset.projectsInitialized = "true";
            let syncing = false;
            workspace.addEventListener("scroll", e => {
                const source = e.target;
                if (syncing || !(source instanceof Element)) return;
                const selector = source.matches("[data-projects-table-scroll]") ? "[data-projects-timeline-scroll]"
                    : source.matches("[data-projects-timeline-scroll]") ? "[data-projects-table-scroll]" : null;
                const target = selector && workspace.querySelector(selector);
                if (!target || target.scrollTop === source.scrollTop) return;
                syncing = true;
                target.scrollTop = source.scrollTop;
                requestAnimationFrame(() => { syncing = false; });
            }, true);
            workspace.addEventListener("pointerdown", e => {
                const vertical = e.target.closest("[data-projects-vertical-splitter]");
                const horizontal = e.target.closest("[data-projects-horizontal-splitter]");
                if (vertical) {
                    const pane = workspace.querySelector("[data-projects-table-scroll]");
                    const layout = vertical.parentElement;
                    if (!pane || !layout) return;
                    e.preventDefault();
                    const startX = e.clientX, startWidth = pane.getBoundingClientRect().width;
                    drag(vertical, e.pointerId, m => {
                        const width = clamp(startWidth + m.clientX - startX, 240, layout.getBoundingClientRect().width - 240);
                        pane.style.flex = `0 0 ${width}px`;
                        pane.style.width = `${width}px`;
                    });
                } else if (horizontal) {
                    const layout = workspace.querySelector(".projects-register-layout");
                    if (!layout) return;
                    e.preventDefault();
                    const startY = e.clientY, startHeight = layout.getBoundingClientRect().height;
                    drag(horizontal, e.pointerId, m => {
                        const height = clamp(startHeight + m.clientY - startY, 160, window.innerHeight - 120);
                        layout.style.flex = `0 0 ${height}px`;
                        layout.style.height = `${height}px`;
                    });
                }
            });
        },

        // Relative paths such as "projects/5" resolve against <base href>; Blazor's own navigation
        // keeps the circuit when it is available.
        navigate(relativePath) {
            const url = new URL(relativePath, document.baseURI).href;
            if (window.Blazor && typeof window.Blazor.navigateTo === "function") window.Blazor.navigateTo(url);
            else window.location.assign(url);
        }
    };

    // Notes column beside a workspace: the splitter sets the width of the panel after it, saved
    // under the layout's data-notes-storage-key and restored when a layout appears.
    const notesSelectors = new Set();
    const applyNotesWidth = (layout, width) => {
        const splitter = layout.querySelector(":scope > [data-workspace-notes-splitter]");
        const panel = splitter && splitter.nextElementSibling;
        if (!panel || !width) return;
        layout.style.setProperty("--workspace-notes-width", `${width}px`);
        panel.style.flex = `0 0 ${width}px`;
        panel.style.width = `${width}px`;
    };
    const restoreNotesWidths = () => notesSelectors.forEach(selector =>
        document.querySelectorAll(selector).forEach(layout => {
            const key = layout.dataset.notesStorageKey;
            if (key) applyNotesWidth(layout, store.get(key));
        }));

    window.facadePmWorkspaceNotes = {
        initialize(layoutSelector) {
            const first = notesSelectors.size === 0;
            notesSelectors.add(layoutSelector);
            restoreNotesWidths();
            if (!first) return;
            new MutationObserver(restoreNotesWidths).observe(document.body, { childList: true, subtree: true });
            document.addEventListener("pointerdown", e => {
                const splitter = e.target.closest && e.target.closest("[data-workspace-notes-splitter]");
                const layout = splitter && splitter.parentElement;
                if (!layout || ![...notesSelectors].some(s => layout.matches(s))) return;
                e.preventDefault();
                let width = null;
                drag(splitter, e.pointerId, m => {
                    const rect = layout.getBoundingClientRect();
                    width = clamp(rect.right - m.clientX, 220, Math.max(220, rect.width - 280));
                    applyNotesWidth(layout, width);
                }, () => { if (width && layout.dataset.notesStorageKey) store.set(layout.dataset.notesStorageKey, width); });
            });
        }
    };

    // Activity log panel: the splitter between history and composer sets the history height.
    const historyKey = "facadepm.activitylog.history.height";
    const pressedSplitters = new Map();
    const applyHistoryHeight = (history, height) => {
        if (!history || !height) return;
        history.style.flex = `0 0 ${height}px`;
        history.style.height = `${height}px`;
    };

    window.facadePmActivityLog = {
        initialize() {
            document.querySelectorAll(".activity-log-history").forEach(h => applyHistoryHeight(h, store.get(historyKey)));
            if (window.facadePmActivityLog.initialized) return true;
            window.facadePmActivityLog.initialized = true;
            // Remembers which splitter each pointer pressed, since startResize receives only the
            // pointer's position and id from .NET.
            window.addEventListener("pointerdown", e => {
                const splitter = e.target.closest && e.target.closest(".activity-log-horizontal-splitter");
                if (splitter) pressedSplitters.set(e.pointerId, splitter);
            }, true);
            return true;
        },

        startResize(clientY, pointerId) {
            const splitter = pressedSplitters.get(pointerId) || document.querySelector(".activity-log-horizontal-splitter");
            pressedSplitters.delete(pointerId);
            const history = splitter && splitter.previousElementSibling;
            const workspace = splitter && splitter.parentElement;
            if (!history || !workspace) return false;
            const startHeight = history.getBoundingClientRect().height;
            let height = startHeight;
            drag(splitter, pointerId, m => {
                height = clamp(startHeight + m.clientY - clientY, 60, Math.max(60, workspace.getBoundingClientRect().height - 90));
                applyHistoryHeight(history, height);
            }, () => store.set(historyKey, height));
            return true;
        }
    };
})();
