// Stand-in placeholder for the xBim viewer's xbim-navigation-cube-textures.js (the renderer is not rebuilt).
