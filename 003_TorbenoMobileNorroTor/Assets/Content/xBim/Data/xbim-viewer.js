// Stand-in placeholder for the xBim viewer's xbim-viewer.js (the renderer is not rebuilt).
