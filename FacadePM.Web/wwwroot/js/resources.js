// Browser behaviour of the schedule builder's resource panel: the demand/assignment editor is a
// <dialog id="schedule-resource-editor"> that Blazor renders, then opens here as a modal drawer.
// Merged into facadePmScheduleBottomPanel, which the schedule builder shares for its other calls.
(function () {
    "use strict";

    const drawerId = "schedule-resource-editor";

    window.facadePmScheduleBottomPanel = Object.assign(window.facadePmScheduleBottomPanel || {}, {
        // Opens the rendered editor. Escape is routed to the editor's close button, so Blazor
        // runs its own close and its state stays in step with the dialog.
        showResourceDrawer: function () {
            const dialog = document.getElementById(drawerId);
            if (!dialog || dialog.open) return;
            if (!dialog.dataset.fpmCancelBound) {
                dialog.dataset.fpmCancelBound = "1";
                dialog.addEventListener("cancel", e => {
                    e.preventDefault();
                    const close = dialog.querySelector(".resource-editor-close");
                    if (close) close.click(); else dialog.close();
                });
            }
            if (typeof dialog.showModal === "function") dialog.showModal(); else dialog.setAttribute("open", "");
            const first = dialog.querySelector("input, select, textarea");
            if (first) first.focus();
        },
        // Closes the editor; nothing to do when it is not rendered or already closed.
        closeResourceDrawer: function () {
            const dialog = document.getElementById(drawerId);
            if (!dialog || !dialog.open) return;
            if (typeof dialog.close === "function") dialog.close(); else dialog.removeAttribute("open");
        }
    });
})();
