// Stand-in placeholder for the xBim viewer's xbim.bundle.js (the renderer is not rebuilt).
