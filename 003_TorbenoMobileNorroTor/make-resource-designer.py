#!/usr/bin/env python3
# Remakes Resources/Resource.designer.cs (the Torbeno.Mobile.Resource class) from Resources/ with Debian's
# aapt, as Xamarin's build does: file names are lowercased for aapt and keep their casing in C#.
# Needs the Debian packages aapt and android-framework-res. Run it after any change under Resources/.
import os, re, shutil, subprocess, sys, tempfile

HERE = os.path.dirname(os.path.abspath(__file__))
RES = os.path.join(HERE, "Resources")
FRAMEWORK = "/usr/share/android-framework-res/framework-res.apk"
CLASSES = {"attr": "Attribute", "drawable": "Drawable", "id": "Id", "layout": "Layout", "menu": "Menu",
           "string": "String", "style": "Style", "color": "Color", "array": "Array", "dimen": "Dimension",
           "xml": "Xml", "mipmap": "Mipmap"}

def main():
    tmp = tempfile.mkdtemp()
    try:
        names = {}  # (type, lowercase name) -> name as the file is called
        for kind in sorted(os.listdir(RES)):
            src = os.path.join(RES, kind)
            if not os.path.isdir(src):
                continue
            os.makedirs(os.path.join(tmp, "res", kind))
            for f in os.listdir(src):
                stem, ext = os.path.splitext(f)
                names[(kind, stem.lower())] = stem
                dst = os.path.join(tmp, "res", kind, stem.lower() + ext)
                if ext == ".xml":  # references to file resources are lowercased with the files
                    text = open(os.path.join(src, f), encoding="utf-8").read()
                    text = re.sub(r"@(layout|drawable|menu|xml)/(\w+)", lambda m: m.group(0).lower(), text)
                    open(dst, "w", encoding="utf-8").write(text)
                else:
                    shutil.copy(os.path.join(src, f), dst)
        os.makedirs(os.path.join(tmp, "gen"))
        subprocess.run(["aapt", "package", "-f", "-m", "-J", os.path.join(tmp, "gen"),
                        "-M", os.path.join(HERE, "Properties", "AndroidManifest.xml"),
                        "-S", os.path.join(tmp, "res"), "-I", FRAMEWORK], check=True)
        java = open(next(os.path.join(d, f) for d, _, fs in os.walk(os.path.join(tmp, "gen"))
                         for f in fs if f == "R.java")).read()
    finally:
        shutil.rmtree(tmp)
    out = ["// Made by make-resource-designer.py from Resources/ through aapt; do not edit.",
           "[assembly: global::Android.Runtime.ResourceDesignerAttribute(\"Torbeno.Mobile.Resource\", IsApplication = true)]",
           "", "namespace Torbeno.Mobile", "{", "    public partial class Resource", "    {"]
    for kind, body in re.findall(r"public static final class (\w+) \{(.*?)\n    \}", java, re.S):
        if kind not in CLASSES:
            continue
        out.append("        public partial class %s" % CLASSES[kind])
        out.append("        {")
        for name, value in re.findall(r"public static final int (\w+)=(0x[0-9a-f]+);", body):
            out.append("            public const int %s = %d;" % (names.get((kind, name), name), int(value, 16)))
        out.append("        }")
    out += ["    }", "}", ""]
    with open(os.path.join(RES, "Resource.designer.cs"), "w") as f:
        f.write("\n".join(out))

if __name__ == "__main__":
    sys.exit(main())
