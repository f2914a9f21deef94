// Stand-in placeholder for the xBim viewer's jquery.js (the renderer is not rebuilt).
