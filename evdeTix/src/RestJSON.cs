/*
 * Sends requests to an HTTP JSON service and turns its replies into typed objects. Both Send
 * overloads end in Post, which POSTs the body and deserializes the reply into T with
 * DataContractJsonSerializer, whether the reply is a success or an error. GetBytes stands apart
 * from the HTTP path and reduces a bitmap to one gray byte per pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace evdeTix
{
    static class RestJSON
    {
        // Envia o pedido como JSON; o endpoint é o nome do DataContract do pedido com ".fcgi"
        public static T Send<T>(string url, object request)
        {
            // The request's type must carry DataContractAttribute, or dc is null and the next use
            // throws. Its Name picks the endpoint: Name "login" posts to url followed by
            // "login.fcgi", so url must already end with the separator.
            DataContractAttribute dc = (DataContractAttribute)Attribute.GetCustomAttribute(request.GetType(), typeof(DataContractAttribute));
            MemoryStream ms = new MemoryStream();
            // Serialization uses the request's runtime type, so every DataContract member of the
            // actual class is written.
            new DataContractJsonSerializer(request.GetType()).WriteObject(ms, request);
            return Post<T>(url + dc.Name + ".fcgi", "application/json", ms.ToArray());
        }

        public static T Send<T>(string url, byte[] data)
        {
            // Here url is used as given, and a null array sends an empty body.
            return Post<T>(url, "application/octet-stream", data ?? new byte[0]);
        }

        private static T Post<T>(string url, string contentType, byte[] data)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            // This must be set before GetRequestStream and must match the bytes written next.
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(data, 0, data.Length);
            }
            WebResponse resp;
            try
            {
                // GetResponse throws WebException for HTTP error statuses. When that exception
                // carries a response, its body is read like a success, so T needs members for both
                // shapes. Failures with no response, such as a refused connection or a timeout,
                // still propagate.
                resp = req.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // as respostas de erro também trazem JSON (error, code)
                resp = ex.Response;
            }
            // Disposing the response releases the connection. A body that is not JSON matching T
            // makes ReadObject throw.
            using (resp)
            using (Stream s = resp.GetResponseStream())
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);
            }
        }

        // Os pixels da imagem em tons de cinza, um byte por pixel, largura x altura
        public static byte[] GetBytes(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            byte[] pixels = new byte[w * h];
            // LockBits converts any source format to 32bpp ARGB, so each pixel is four bytes in
            // blue, green, red, alpha order. Alpha is ignored.
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] linha = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    // Rows are copied one at a time because Stride can be larger than w*4 when
                    // rows are padded.
                    System.Runtime.InteropServices.Marshal.Copy(bd.Scan0 + y * bd.Stride, linha, 0, linha.Length);
                    for (int x = 0; x < w; x++)
                    {
                        // The weights 114, 587 and 299 for blue, green and red sum to 1000, so the
                        // result stays within 0-255. Pure red 255 gives 255*299/1000 = 76, and
                        // white gives 255.
                        pixels[y * w + x] = (byte)((linha[x * 4] * 114 + linha[x * 4 + 1] * 587 + linha[x * 4 + 2] * 299) / 1000);
                    }
                }
            }
            finally
            {
                // Unlocking sits in finally, so the bitmap is unlocked even if a copy throws.
                bmp.UnlockBits(bd);
            }
            return pixels;
        }
    }
}
