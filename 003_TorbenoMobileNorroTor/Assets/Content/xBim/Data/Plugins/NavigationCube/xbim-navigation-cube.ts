// Stand-in placeholder for the xBim viewer's xbim-navigation-cube.ts (the renderer is not rebuilt).
