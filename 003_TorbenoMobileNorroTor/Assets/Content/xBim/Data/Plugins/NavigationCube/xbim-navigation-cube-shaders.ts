// Stand-in placeholder for the xBim viewer's xbim-navigation-cube-shaders.ts (the renderer is not rebuilt).
