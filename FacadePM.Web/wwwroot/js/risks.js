// Browser behaviour of the risk workspace (/project-risks): dragging the splitter between the
// register and the detail pane resizes the register, and the width is kept in this browser.
// mount is idempotent and listens on the workspace root, so panes Blazor re-renders keep working;
// unmount removes the listener.
(function () {
    "use strict";

    const widthKey = "facadepm.risks.registerWidth";
    const mounted = new Map();

    // Keeps at least 320px for each pane; returns the width applied, or null without a workspace.
    function applyWidth(root, width) {
        const main = root.querySelector(".risk-v2-workspace");
        if (!main || !Number.isFinite(width)) return null;
        const value = Math.round(Math.max(320, Math.min(Math.max(320, main.clientWidth - 360), width)));
        root.style.setProperty("--risk-register-width", value + "px");
        return value;
    }

    window.facadePmRiskWorkspace = {
        mount(id) {
            const root = document.getElementById(id);
            if (!root || mounted.has(id)) return;
            try { const saved = Number(localStorage.getItem(widthKey)); if (saved) applyWidth(root, saved); } catch { /* storage off */ }
            const down = e => {
                const splitter = e.target instanceof Element ? e.target.closest(".risk-v2-splitter") : null;
                const pane = root.querySelector(".risk-v2-register-pane");
                if (!splitter || !pane || e.button !== 0) return;
                e.preventDefault();
                const startX = e.clientX, startWidth = pane.getBoundingClientRect().width;
                let width = startWidth;
                document.body.classList.add("fpm-resizing");
                const move = m => { width = applyWidth(root, startWidth + m.clientX - startX) ?? width; };
                const up = () => {
                    document.removeEventListener("pointermove", move);
                    document.removeEventListener("pointerup", up);
                    document.removeEventListener("pointercancel", up);
                    document.body.classList.remove("fpm-resizing");
                    try { localStorage.setItem(widthKey, String(width)); } catch { /* storage off */ }
                };
                document.addEventListener("pointermove", move);
                document.addEventListener("pointerup", up);
                document.addEventListener("pointercancel", up);
            };
            root.addEventListener("pointerdown", down);
            mounted.set(id, { root, down });
        },
        unmount(id) {
            const entry = mounted.get(id);
            if (!entry) return;
            entry.root.removeEventListener("pointerdown", entry.down);
            mounted.delete(id);
        }
    };
})();
