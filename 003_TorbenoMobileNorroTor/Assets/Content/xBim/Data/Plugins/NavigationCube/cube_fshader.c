// Stand-in placeholder for the xBim viewer's cube_fshader.c (the renderer is not rebuilt).
