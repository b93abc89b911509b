// Host functions that module components call through IJSRuntime.

// Opens the file picker of a hidden <input type="file"> (the BIOS remediate dialog's HP password file).
window.obmelorPickFile = id => document.getElementById(id)?.click();
