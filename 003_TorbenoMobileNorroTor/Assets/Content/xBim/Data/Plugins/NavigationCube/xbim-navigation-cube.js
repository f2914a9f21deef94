// Stand-in placeholder for the xBim viewer's xbim-navigation-cube.js (the renderer is not rebuilt).
