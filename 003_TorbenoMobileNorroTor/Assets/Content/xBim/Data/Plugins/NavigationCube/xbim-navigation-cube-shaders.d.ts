// Stand-in placeholder for the xBim viewer's xbim-navigation-cube-shaders.d.ts (the renderer is not rebuilt).
