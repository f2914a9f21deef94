// Stand-in placeholder for the xBim viewer's xbim-navigation-cube-shaders.js (the renderer is not rebuilt).
