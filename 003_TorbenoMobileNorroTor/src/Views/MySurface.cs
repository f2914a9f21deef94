/*
 * A GL renderer that only reads the GPU's renderer and vendor strings. When the surface is created
 * it stores both, then on the main thread removes its GLSurfaceView from llRoot and raises
 * VendorDetected with them.
 */
using Android.Opengl;
using Android.Views;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;
using System;
using Xamarin.Essentials;

namespace Torbeno.Mobile.NorroTor.Views
{
    class MySurface : Java.Lang.Object, GLSurfaceView.IRenderer
    {
        readonly ViewGroup llRoot;
        readonly GLSurfaceView mGlSurfaceView;

        public delegate void OnVendorDetected(string renderer, string vendor);
        public string Vendor { get; private set; }
        public string Renderer { get; private set; }
        public event OnVendorDetected VendorDetected;

        public MySurface(ViewGroup llRoot, GLSurfaceView mGlSurfaceView)
        {
            this.llRoot = llRoot;
            this.mGlSurfaceView = mGlSurfaceView;
        }
        public void OnDrawFrame(IGL10 gl)
        {
            // Each frame only clears the colour buffer.
            gl.GlClear(GL10.GlColorBufferBit);
        }

        public void OnSurfaceChanged(IGL10 gl, int width, int height)
        {
            // do nothing
        }

        public void OnSurfaceCreated(IGL10 gl, EGLConfig config)
        {
            // GlGetString needs a current GL context, which exists in this callback on the GL
            // thread.
            Renderer = gl.GlGetString(IGL10.GlRenderer);
            Vendor = gl.GlGetString(IGL10.GlVendor);

            // Функции, обращающиеся к визуальному компоненту, должны
            // вызываться только в основном потоке.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                llRoot.RemoveView(mGlSurfaceView);
                VendorDetected?.Invoke(Renderer, Vendor);
            });
        }
    }
}
