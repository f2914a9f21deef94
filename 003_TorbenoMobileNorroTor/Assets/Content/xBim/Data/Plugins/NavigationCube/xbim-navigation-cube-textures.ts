// Stand-in placeholder for the xBim viewer's xbim-navigation-cube-textures.ts (the renderer is not rebuilt).
