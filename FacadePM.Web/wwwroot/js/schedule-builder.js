// Browser side of the Schedule Builder page (/schedule-builder): context menu dismissal and
// placement, pane and column resizing, timescale stretch, scroll sync of the worksheet and Gantt,
// the inline new-activity row, and the layout, column and project choices kept in localStorage.
(function () {
    "use strict";

    const keys = {
        gantt: "facadePm.scheduleBuilder.ganttLayout",
        columns: "facadePm.scheduleBuilder.columnLayout",
        project: "facadePm.scheduleBuilder.projectId",
        relationshipColumns: "facadePm.scheduleBuilder.relationshipColumns"
    };
    const clamp = (value, min, max) => Math.min(max, Math.max(min, value));
    const state = { menu: null, drag: null, stretch: null, sync: [], draft: null, observer: null };

    function read(key) {
        try {
            const text = window.localStorage.getItem(key);
            return text ? JSON.parse(text) : null;
        } catch {
            return null;
        }
    }

    function write(key, value) {
        try {
            window.localStorage.setItem(key, JSON.stringify(value));
        } catch {
            // Storage full or blocked: the layout simply is not remembered.
        }
    }

    function remove(key) {
        try {
            window.localStorage.removeItem(key);
        } catch {
            // Nothing to clear.
        }
    }

    // Follows one pointer drag on the document; onMove gets the pointer event, onEnd whether it
    // ended normally (pointerup) rather than by cancel.
    function track(pointerId, onMove, onEnd) {
        endDrag(false);
        const move = e => { if (pointerId == null || e.pointerId === pointerId) { e.preventDefault(); onMove(e); } };
        const up = e => { if (pointerId == null || e.pointerId === pointerId) endDrag(e.type === "pointerup"); };
        document.addEventListener("pointermove", move);
        document.addEventListener("pointerup", up);
        document.addEventListener("pointercancel", up);
        document.body.classList.add("schedule-builder-dragging");
        state.drag = { move, up, onEnd };
    }

    function endDrag(completed) {
        const drag = state.drag;
        if (!drag) return;
        state.drag = null;
        document.removeEventListener("pointermove", drag.move);
        document.removeEventListener("pointerup", drag.up);
        document.removeEventListener("pointercancel", drag.up);
        document.body.classList.remove("schedule-builder-dragging");
        drag.onEnd(completed);
    }

    function setColumnWidth(key, width) {
        const selector = `[data-column-key="${CSS.escape(key)}"]`;
        document.querySelectorAll(`#schedule-builder-table-grid col${selector}, #schedule-builder-table-grid th${selector}`).forEach(el => {
            el.style.width = `${width}px`;
        });
    }

    const panes = {
        Top: { host: "#schedule-builder-gantt-layout", measure: ".schedule-builder-table-pane", cssVar: "--schedule-top-left-pane-width", min: 420, max: 1800, axis: "x", sign: 1 },
        Bottom: { host: ".relationship-bottom-shell", measure: ".relationship-bottom-main", cssVar: "--schedule-bottom-left-pane-width", min: 360, max: 1600, axis: "x", sign: 1 },
        BottomHeight: { host: ".schedule-builder-workspace", measure: ".schedule-relationship-bottom-panel", cssVar: "--schedule-bottom-panel-height", min: 118, max: 420, axis: "y", sign: -1 }
    };

    function syncWorksheetAndGantt() {
        const table = document.querySelector(".schedule-builder-table-pane");
        const gantt = document.querySelector(".schedule-gantt-scroll");
        if (!table || !gantt) return false;
        if (state.sync.some(entry => entry.table === table && entry.gantt === gantt)) return true;
        disposeSync();
        let source = null;
        const follow = (from, to) => () => {
            if (source && source !== from) return;
            source = from;
            if (to.scrollTop !== from.scrollTop) to.scrollTop = from.scrollTop;
            window.requestAnimationFrame(() => { source = null; });
        };
        const onTable = follow(table, gantt);
        const onGantt = follow(gantt, table);
        table.addEventListener("scroll", onTable, { passive: true });
        gantt.addEventListener("scroll", onGantt, { passive: true });
        state.sync.push({ table, gantt, onTable, onGantt });
        return true;
    }

    function fitAndSync() {
        const thead = document.querySelector("#schedule-builder-table-grid thead");
        const header = document.querySelector(".schedule-gantt-header");
        if (thead && header) {
            const height = `${Math.max(thead.offsetHeight, 44)}px`;
            if (header.style.height !== height) header.style.height = height;
        }
        return syncWorksheetAndGantt();
    }

    function disposeSync() {
        for (const entry of state.sync) {
            entry.table.removeEventListener("scroll", entry.onTable);
            entry.gantt.removeEventListener("scroll", entry.onGantt);
        }
        state.sync = [];
    }

    // Reads the new-activity row: each field from its input when the column is shown, else from
    // the row's data-* attribute (same camel-case name).
    function draftValues(row) {
        const fields = ["activityCode", "name", "activityType", "status", "plannedStart", "plannedFinish",
            "plannedDuration", "plannedQuantity", "unitOfMeasure", "responsibleParty", "notes"];
        return fields.map(field => {
            const input = row.querySelector(`[data-draft-field="${field}"]`);
            const value = input ? input.value : row.dataset[field];
            return value == null ? "" : String(value);
        });
    }

    function disposeDraft() {
        if (state.draft) {
            state.draft.row.removeEventListener("keydown", state.draft.onKey, true);
            state.draft = null;
        }
    }

    // Some browsers start an HTML drag only when it carries data; the page itself tracks which
    // activities are dragged, so a marker is enough.
    document.addEventListener("dragstart", e => {
        if (e.dataTransfer && e.target instanceof Element && e.target.closest("tr.schedule-activity-row")) {
            e.dataTransfer.effectAllowed = "move";
            e.dataTransfer.setData("text/plain", "facadepm-schedule-activity");
        }
    });

    window.facadePmScheduleBuilder = {
        registerContextMenuDismissal(dotNetRef) {
            this.disposeContextMenuDismissal();
            const dismiss = () => dotNetRef.invokeMethodAsync("DismissScheduleBuilderContextMenuAsync").catch(() => { });
            const onPointer = e => {
                if (e.button === 2 || e.target.closest(".schedule-context-menu, .schedule-column-dialog")) return;
                if (document.querySelector(".schedule-context-menu")) dismiss();
            };
            const onKey = e => { if (e.key === "Escape" && document.querySelector(".schedule-context-menu")) dismiss(); };
            document.addEventListener("pointerdown", onPointer, true);
            document.addEventListener("keydown", onKey, true);
            state.menu = { onPointer, onKey };
        },

        disposeContextMenuDismissal() {
            if (!state.menu) return;
            document.removeEventListener("pointerdown", state.menu.onPointer, true);
            document.removeEventListener("keydown", state.menu.onKey, true);
            state.menu = null;
        },

        // Keeps the menu 8px inside the viewport; the flyout opens left when it would not fit right.
        positionContextMenu(x, y, selector) {
            const menu = selector ? document.querySelector(selector) : null;
            const width = menu ? menu.offsetWidth : 240;
            const height = menu ? menu.offsetHeight : 0;
            const maxX = Math.max(8, window.innerWidth - width - 8);
            const maxY = Math.max(8, window.innerHeight - height - 8);
            const left = clamp(x, 8, maxX);
            return { x: left, y: clamp(y, 8, maxY), flyoutOnLeft: left + width * 2 + 8 > window.innerWidth };
        },

        startPaneResize(dotNetRef, target, x, y, pointerId) {
            const pane = panes[target];
            const host = pane && document.querySelector(pane.host);
            const measured = pane && document.querySelector(pane.measure);
            if (!host || !measured) return;
            const rect = measured.getBoundingClientRect();
            const start = pane.axis === "x" ? rect.width : rect.height;
            let size = Math.round(clamp(start, pane.min, pane.max));
            track(pointerId, e => {
                const delta = pane.axis === "x" ? e.clientX - x : e.clientY - y;
                size = Math.round(clamp(start + pane.sign * delta, pane.min, pane.max));
                host.style.setProperty(pane.cssVar, `${size}px`);
            }, completed => {
                if (completed) dotNetRef.invokeMethodAsync("SetSchedulePaneWidthFromJs", target, size).catch(() => { });
            });
        },

        startResize(dotNetRef, key, x, y, startWidth, pointerId) {
            let width = clamp(startWidth, 44, 520);
            track(pointerId, e => {
                width = Math.round(clamp(startWidth + e.clientX - x, 44, 520));
                setColumnWidth(key, width);
            }, completed => {
                if (completed) dotNetRef.invokeMethodAsync("SetColumnWidthFromJs", key, width).catch(() => { });
            });
        },

        applyColumnWidths(widths) {
            Object.entries(widths || {}).forEach(([key, width]) => setColumnWidth(key, clamp(Number(width) || 132, 44, 520)));
        },

        // Dragging right widens the days (doubling every 160px), left narrows them; the page is told
        // the new density while dragging, one call at a time.
        startTimescaleStretch(dotNetRef, x, pxPerDay) {
            const stretch = { sent: pxPerDay, wanted: pxPerDay, busy: false };
            const send = () => {
                if (stretch.busy || stretch.wanted === stretch.sent) return;
                stretch.busy = true;
                stretch.sent = stretch.wanted;
                dotNetRef.invokeMethodAsync("SetCustomGanttPixelsPerDayFromJs", stretch.sent)
                    .catch(() => { })
                    .finally(() => { stretch.busy = false; send(); });
            };
            state.stretch = stretch;
            track(null, e => {
                stretch.wanted = Math.round(clamp(pxPerDay * Math.pow(2, (e.clientX - x) / 160), 1, 64));
                send();
            }, () => {
                send();
                state.stretch = null;
            });
        },

        cancelTimescaleStretch() {
            if (state.stretch) {
                state.stretch.wanted = state.stretch.sent;
                endDrag(false);
            }
        },

        // The Gantt header sticks to the top of its scroll box (stylesheet); here its height follows
        // the table header so the rows line up, and the two panes scroll together vertically. A
        // mutation observer repeats this whenever Blazor replaces the worksheet or the Gantt.
        freezeGanttTimelineHeader() {
            const ok = fitAndSync();
            if (!state.observer) {
                let queued = false;
                state.observer = new MutationObserver(() => {
                    if (queued) return;
                    queued = true;
                    window.requestAnimationFrame(() => { queued = false; fitAndSync(); });
                });
                state.observer.observe(document.body, { childList: true, subtree: true });
            }
            return ok;
        },

        disposeGanttWorksheetSync() {
            if (state.observer) {
                state.observer.disconnect();
                state.observer = null;
            }
            disposeSync();
        },

        focusEditingCell() {
            const control = document.querySelector("td.schedule-cell-editing input, td.schedule-cell-editing select, td.schedule-cell-editing textarea");
            if (!control) return false;
            control.focus();
            if (typeof control.select === "function" && control.type !== "date" && control.type !== "number") control.select();
            return true;
        },

        // Focuses the draft name and owns Enter (create) and Esc (cancel) while the draft is open.
        activateNewActivityDraft(dotNetRef) {
            const row = document.querySelector("tr.schedule-new-activity-row");
            if (!row) return false;
            if (!state.draft || state.draft.row !== row) {
                disposeDraft();
                const onKey = e => {
                    if (e.key !== "Enter" && e.key !== "Escape") return;
                    e.preventDefault();
                    e.stopPropagation();
                    const current = state.draft && state.draft.dotNetRef;
                    if (!current) return;
                    if (e.key === "Enter") current.invokeMethodAsync("CommitNewActivityDraftFromJsAsync", ...draftValues(row)).catch(() => { });
                    else current.invokeMethodAsync("CancelNewActivityDraftFromJsAsync").catch(() => { });
                };
                row.addEventListener("keydown", onKey, true);
                state.draft = { row, onKey, dotNetRef };
            }
            state.draft.dotNetRef = dotNetRef;
            const name = document.getElementById("schedule-new-activity-name") || row.querySelector("[data-draft-field]");
            if (name) {
                name.focus();
                if (typeof name.select === "function") name.select();
            }
            return true;
        },

        disposeNewActivityDraft() {
            disposeDraft();
        },

        getGanttLayoutPreferences: () => read(keys.gantt),
        saveGanttLayoutPreferences: preferences => write(keys.gantt, preferences),
        clearGanttLayoutPreferences: () => remove(keys.gantt),
        getColumnLayoutPreferences: () => read(keys.columns),
        saveColumnLayoutPreferences: preferences => write(keys.columns, preferences),
        clearColumnLayoutPreferences: () => remove(keys.columns),
        getSelectedProjectId() {
            const id = Number.parseInt(read(keys.project), 10);
            return Number.isFinite(id) && id > 0 ? id : null;
        },
        saveSelectedProjectId: projectId => write(keys.project, projectId),
        clearSelectedProjectId: () => remove(keys.project)
    };

    // The resource drawer calls of this object come from resources.js; both files merge into it.
    window.facadePmScheduleBottomPanel = Object.assign(window.facadePmScheduleBottomPanel || {}, {
        getRelationshipColumns() {
            const columns = read(keys.relationshipColumns);
            return Array.isArray(columns) ? columns.filter(column => typeof column === "string") : null;
        },
        // The page passes its string[] as the interop argument list itself, so each column key
        // arrives as its own argument (an array is accepted too).
        saveRelationshipColumns: (...columns) => write(keys.relationshipColumns,
            (Array.isArray(columns[0]) ? columns[0] : columns).filter(column => typeof column === "string"))
    });
})();
