// Shows and hides the reconnect dialog as Blazor reports the circuit's state, and reloads the page
// once the Supervisor answers again after a failed reconnect or resume.
(() => {
    const modal = document.getElementById("components-reconnect-modal");
    let waiting = false;

    async function reloadWhenBack() {
        if (waiting) return;
        waiting = true;
        for (;;) {
            try {
                const response = await fetch(location.href, { method: "HEAD", cache: "no-store" });
                if (response.ok) break;
            } catch { }
            await new Promise(resolve => setTimeout(resolve, 2000));
        }
        location.reload();
    }

    modal.addEventListener("components-reconnect-state-changed", event => {
        const state = event.detail.state;
        if (state === "show" || state === "paused") {
            if (!modal.open) modal.showModal();
        } else if (state === "hide") {
            modal.close();
        } else if (state === "failed" || state === "resume-failed") {
            reloadWhenBack();
        } else if (state === "rejected") {
            location.reload();
        }
    });

    document.getElementById("components-reconnect-button").addEventListener("click", async () => {
        if (!await Blazor.reconnect()) reloadWhenBack();
    });
    document.getElementById("components-resume-button").addEventListener("click", async () => {
        if (!await Blazor.resumeCircuit()) reloadWhenBack();
    });
    document.getElementById("components-reload-button").addEventListener("click", () => location.reload());
})();
