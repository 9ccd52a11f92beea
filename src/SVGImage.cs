/*
 * Turns SVG markup into a native librsvg handle and rasterizes it into a System.Drawing Bitmap.
 * The constructor runs GLib and librsvg setup once per process, guarded by a static flag, then
 * hands the text to ReadFile, which stores the handle in _rsvgHandle. Image reads that handle's
 * dimensions and allocates a gdk pixbuf. It wraps the pixbuf's memory as a cairo surface, scales
 * and renders into it, then copies the pixels row by row into a 32bpp ARGB bitmap. Dispose frees
 * the handle; afterwards Image returns null.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Permissions;
using System.Drawing;

namespace librsvgdotnet
{
    public class SVGImage : IDisposable
    {
        /// <summary>
        /// Shared by all instances, so the native init calls run only on the first construction in
        /// the process.
        /// </summary>
        private static bool _initialized = false;

        public SVGImage(string data)
        {
            if (!_initialized)
            {
                // The GObject type system is set up before rsvg_init and before any handle is
                // created.
                g_type_init();
                rsvg_init();
                _initialized = true;
            }

            // The string is SVG markup, not a path; ReadFile throws if librsvg cannot parse it, so
            // a constructed object always has a handle until disposed.
            this.ReadFile(data);
        }

        /// <summary>
        /// With stretch the bitmap is exactly w by h and each axis scales on its own. Otherwise one
        /// factor fits the whole image inside w by h. For example, a 200x100 SVG with w=100, h=100
        /// gives scaleX 0.5 and scaleY 1. Stretch yields a squashed 100x100 bitmap, and non-stretch
        /// yields 100x50 at scale 0.5.
        /// </summary>
        public System.Drawing.Bitmap Image(int w, int h, bool stretch)
        {
            RsvgDimensionData data = new RsvgDimensionData();
            int width = 0;
            int height = 0;

            if (_rsvgHandle == IntPtr.Zero)
                return null;

            rsvg_handle_get_dimensions(_rsvgHandle,ref data);

            double scaleX = (double)w / data.width;
            double scaleY = (double)h / data.height;

            if (stretch)
            {
                width = w;
                height = h;
            }
            else
            {
                // The smaller factor keeps the aspect ratio and guarantees neither side exceeds
                // the request.
                var scale = scaleX < scaleY ? scaleX : scaleY;

                var outW = data.width * scale;
                var outH = data.height * scale;

                scaleX = scale;
                scaleY = scale;

                // The cast truncates, so 33.7 pixels becomes 33, and the size never rounds above
                // the requested box.
                width = (int)outW;
                height = (int)outH;
            }

            // An RGB pixbuf with alpha and 8 bits per sample, which gives 4 bytes per pixel. It is
            // released by g_object_unref at the end of the method.
            var pixbuf = gdk_pixbuf_new(ColorSpace.Rgb,
                true,
                8,
                width,
                height);

            // The row stride can exceed width * 4 because of padding, so every copy below is sized
            // from it rather than from width.
            var rowstride = gdk_pixbuf_get_rowstride(pixbuf);

            var pbdata = gdk_pixbuf_get_pixels(pixbuf);

            //clear the pixbuf
            byte[] empty = new byte[rowstride * height];

            // Zeroing first means pixels the drawing never touches come out as zero bytes instead
            // of leftover memory.
            Marshal.Copy(empty, 0, pbdata, empty.Length);

            // The surface draws straight into the pixbuf's pixel memory, using the pixbuf's
            // stride, so no extra copy is needed after rendering.
            var surf = cairo_image_surface_create_for_data(
                pbdata, 0, width, height, rowstride);

            var cairo = cairo_create(surf);

            // Scaling must come before rendering so the SVG's own units map onto the output pixel
            // size.
            cairo_scale(cairo, scaleX, scaleY);
            rsvg_handle_render_cairo(_rsvgHandle, cairo);
            // The context and surface are destroyed before the pixels are read; the memory itself
            // still belongs to the pixbuf.
            cairo_destroy(cairo);
            cairo_surface_destroy(surf);

            var bmp = new System.Drawing.Bitmap(width, height);

            // The whole native buffer, padding included, is pulled into managed memory before the
            // bitmap is locked.
            var tempImage = new byte[rowstride * height];

            Marshal.Copy(pbdata, tempImage, 0, tempImage.Length);

            var bmd = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), 
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // When both strides match, one copy moves everything. Otherwise each row copies only
            // width * 4 bytes and skips the differing padding on each side.
            if (bmd.Stride == rowstride)
            {
                // fast copy
                Marshal.Copy(tempImage, 0, bmd.Scan0, tempImage.Length);
            }
            else
            {
                // copy with manual handling of padding
                for (int i = 0; i < height; i++)
                {
                    // Row i starts at i * rowstride in the source and at Scan0 plus i * Stride in
                    // the bitmap. The address is computed as a 64-bit value so large offsets do
                    // not wrap.
                    Marshal.Copy(tempImage, i * rowstride, new IntPtr(bmd.Scan0.ToInt64() + i * bmd.Stride), width * 4);
                }
            }

            bmp.UnlockBits(bmd);

            // The bitmap holds its own copy of the pixels, so the pixbuf can be released before
            // returning.
            g_object_unref(pixbuf);

            return bmp;
        }


        #region LibRsvg methods

        [DllImport("librsvg-2-2.dll", EntryPoint = "rsvg_init", CallingConvention = CallingConvention.Cdecl)]
        private static extern void rsvg_init();

        /// <summary>
        /// Returns a handle, or zero with error set to a GError pointer when parsing fails.
        /// </summary>
        [DllImport("librsvg-2-2.dll", EntryPoint = "rsvg_handle_new_from_data", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr rsvg_handle_new_from_data(byte[] data, int data_len, out IntPtr error);

        [DllImport("librsvg-2-2.dll", EntryPoint = "rsvg_handle_new_from_file", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr rsvg_handle_new_from_file([MarshalAs(UnmanagedType.LPStr)] string file_name, out IntPtr error);

        /// <summary>
        /// Called only from Dispose, for a non-zero handle.
        /// </summary>
        [DllImport("librsvg-2-2.dll", EntryPoint = "rsvg_handle_free", CallingConvention = CallingConvention.Cdecl)]
        private static extern void rsvg_handle_free(IntPtr handle);

        [DllImport("librsvg-2-2.dll", EntryPoint = "rsvg_handle_render_cairo", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool rsvg_handle_render_cairo(IntPtr handle, IntPtr cairo);
        
        /// <summary>
        /// Fills the struct in place, so RsvgDimensionData's layout has to match the native one
        /// field for field.
        /// </summary>
        [DllImport("librsvg-2-2.dll", EntryPoint = "rsvg_handle_get_dimensions", CallingConvention = CallingConvention.Cdecl)]
        private static extern void rsvg_handle_get_dimensions(IntPtr handle, ref RsvgDimensionData dimension_data);

        #endregion LibRsvg methods

        #region Cairo methods

        [DllImport("libcairo-2.dll", EntryPoint = "cairo_create", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_create(IntPtr target);

        [DllImport("libcairo-2.dll", EntryPoint = "cairo_destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_destroy(IntPtr cairo);

        [DllImport("libcairo-2.dll", EntryPoint = "cairo_surface_destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_surface_destroy(IntPtr surface);

        [DllImport("libcairo-2.dll", EntryPoint = "cairo_scale", CallingConvention = CallingConvention.Cdecl)]
        private static extern void cairo_scale(IntPtr cairo, double sx, double sy);

        #endregion Cairo methods

        #region Gdk methods

        [DllImport("libcairo-2.dll", EntryPoint = "cairo_image_surface_create_for_data", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr cairo_image_surface_create_for_data(IntPtr data, int format, int width, int height, int stride);

        [DllImport("libgobject-2.0-0.dll", EntryPoint="g_type_init", CallingConvention=CallingConvention.Cdecl)]
        private static extern void g_type_init();

        [DllImport("libglib-2.0-0.dll", EntryPoint = "g_error_free", CallingConvention = CallingConvention.Cdecl)]
        private static extern void g_error_free(IntPtr error);

        [DllImport("libgobject-2.0-0.dll", EntryPoint = "g_object_unref", CallingConvention = CallingConvention.Cdecl)]
        private static extern void g_object_unref(IntPtr obj);

        [DllImport("libgdk_pixbuf-2.0-0.dll", EntryPoint = "gdk_pixbuf_get_pixels", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr gdk_pixbuf_get_pixels(IntPtr pixbuf);

        [DllImport("libgdk_pixbuf-2.0-0.dll", EntryPoint = "gdk_pixbuf_get_rowstride", CallingConvention = CallingConvention.Cdecl)]
        private static extern int gdk_pixbuf_get_rowstride(IntPtr pixbuf);

        /// <summary>
        /// The ColorSpace enum is marshalled as its integer value.
        /// </summary>
        [DllImport("libgdk_pixbuf-2.0-0.dll", EntryPoint = "gdk_pixbuf_new", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr gdk_pixbuf_new(ColorSpace colorspace, bool has_alpha, int bits_per_sample, int width, int height);

        #endregion Gdk methods

        /// <summary>
        /// Zero means no document is loaded. Only a successful ReadFile sets it, and Dispose clears
        /// it.
        /// </summary>
        private IntPtr _rsvgHandle = IntPtr.Zero;

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public void ReadFile(string data)
        {
            IntPtr errorHandle = IntPtr.Zero;
            IntPtr handle = IntPtr.Zero;
            
            try
            {
                // The handle is stored only when the library returns a non-zero pointer. On
                // failure the GError, if any, supplies the exception message. The text goes to
                // librsvg as UTF-8 bytes, and the length counts those bytes, not characters.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
                handle = rsvg_handle_new_from_data(bytes, bytes.Length, out errorHandle);
            }
            catch (Exception e)
            {
                throw e;
            }
            
            if (handle == IntPtr.Zero)
            {
                if (errorHandle != IntPtr.Zero)
                {
                    // The message is marshalled into a managed string, so the exception keeps the
                    // text on its own and the native error can be freed.
                    GError errorStruct = (GError)Marshal.PtrToStructure(errorHandle, typeof(GError));
                    g_error_free(errorHandle);
                    throw new Exception(errorStruct.message);
                }
                else
                {
                    // Failure without a GError still throws, just without a message.
                    throw new Exception();
                }
            }

            _rsvgHandle = handle;
        }

        /// <summary>
        /// Safe to call twice: the second call sees zero and frees nothing.
        /// </summary>
        public void Dispose()
        {
            if (_rsvgHandle != IntPtr.Zero)
                rsvg_handle_free(_rsvgHandle);

            _rsvgHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Holds one member, which is passed to gdk_pixbuf_new as the pixbuf's colour space.
        /// </summary>
        private enum ColorSpace
        {
            Rgb
        }

        /// <summary>
        /// Sequential layout mirrors the native error: domain and code come before the message
        /// pointer, which is read as an ANSI string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct GError
        {
            private int domain;
            private int code;
            public string message;
        }

        /// <summary>
        /// Image uses only width and height, as the unscaled size in pixels from which both scale
        /// factors are derived; em and ex are not read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RsvgDimensionData
        {
            public int width;
            public int height;
            public double em;
            public double ex;
        }        
    }
}
