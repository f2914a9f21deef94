// Stand-in placeholder for the xBim viewer's cube_vshader.c (the renderer is not rebuilt).
