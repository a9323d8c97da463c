// Posts an emergency access code to the Supervisor, which checks it with the portal; answers
// { success, error } for EmergencyAccessDialog.
window.submitEmergencyAccessCode = async code => {
    try {
        const response = await fetch("api/emergency-access", {
            method: "POST",
            headers: { "Content-Type": "application/json" },
            body: JSON.stringify({ code })
        });
        return await response.json();
    } catch {
        return { success: false, error: "The Supervisor could not be reached" };
    }
};
