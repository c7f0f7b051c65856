/*
 * Adds two cached-resource types to the shared Resource registry. The multi-size image type loads
 * the cached original into a UniversalImage and serves scaled copies by requested size. GetImage
 * answers from an in-memory size map or returns the unscaled original; otherwise it queues one
 * background job and returns null. That job fills the map from a matching "_WxH.png" file in the
 * cache, from the static converter, or by drawing the scaled image itself and writing it back to
 * the cache, then raises Reload so callers ask again. The icon type lazily wraps the cached file
 * in an IconSet and discards it when the cache file is rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient;

namespace ELVAZO.NetworkClient.Model
{
    #region MultisizeImage

    /// <summary>
    /// hält Multisize-Icon-Daten (Pfade,Samples etc.) eines Resources)
    /// </summary>
    public sealed class ResourceMultiSizeImage : Resource
    {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// OriginalImage fills this lazily on first read, and OnReload clears it before loading it
        /// again.
        /// </summary>
        public UniversalImage originalImage = null;
        private int originalWidth = 0;
        private int originalHeight = 0;
        /// <summary>
        /// Keys are the requested size, not the produced size. ConvertImage keeps the aspect ratio,
        /// so a 100x50 original requested at 40x40 is stored as a 40x20 bitmap under the key 40x40.
        /// </summary>
        private Dictionary<Size, Image> convertedImages = new Dictionary<Size, Image>();

        public UniversalImage OriginalImage
        {
            get
            {
                if (this.originalImage == null) LoadImage();
                return this.originalImage;
            }
        }

        #region Converter zum normalen rendern
        /// <summary>
        /// This is static, so one converter is shared by every image resource. While it is set,
        /// PrepareImage uses it instead of ConvertImage.
        /// </summary>
        private static IManager converter;
        public static IManager Converter
        {
            get { return converter; }
            set { converter = value; }
        }
        #endregion

        /// <summary>
        /// While this is true, GetImage returns null for every size. As a result, only one resize
        /// job runs per resource, and other sizes are requested again after its Reload.
        /// </summary>
        private bool isResizing = false;
        /// <summary>
        /// This is an int so Interlocked.Exchange can use it as a load guard: it is 1 while
        /// LoadImage runs and 0 otherwise.
        /// </summary>
        private int isLoading = 0;
        /// <summary>
        /// The suffix test is case-sensitive, so ".ICO" does not count.
        /// </summary>
        public bool IsIcon { get { return this.Name.EndsWith(".ico"); } }

        /// <summary>
        /// Ermittelt die Konfiguration einer bereits bekannten Funktion. 
        /// Wenn keine vorhanden, dann wird eine neue erstellt.
        /// </summary>
        /// <param name="name">Name der Funktion</param>
        /// <returns></returns>
        public new static ResourceMultiSizeImage GetResource(string name)
        {
            return GetResource(name, null);
        }
        /// <summary>
        /// Ermittelt die Konfiguration einer bereits bekannten Funktion. 
        /// Wenn keine vorhanden, dann wird eine neue erstellt.
        /// </summary>
        /// <param name="name">Name der Funktion</param>
        /// <returns></returns>
        public new static ResourceMultiSizeImage GetResource(string name, string tempPath)
        {
            // The cast gives null for an entry of another Resource type with this name, and in
            // that case a new image entry is created and registered.
            ResourceMultiSizeImage item = allResources.FirstOrDefault(x => x.Name == name) as ResourceMultiSizeImage;
            if (item == null)
            {
                item = new ResourceMultiSizeImage();
                item.Name = name;
                item.TempPath = tempPath;
                allResources.Add(item);
                logger.DebugFormat("Multisize Image Resource '{0}' erstellt.", name);
            }
            return item;
        }

        /// <summary>
        /// This runs when Status becomes NewData. It drops the original and reloads it, and
        /// LoadImage also disposes all scaled copies before Reload is raised to listeners.
        /// </summary>
        protected override void OnReload()
        {
            var oldImage = this.originalImage;
            this.originalImage = null;
            LoadImage();
            base.OnReload();
            if (oldImage != null) oldImage.Dispose();
        }

        /// <summary>
        /// Example with a 64x64 original: a request for 128x128 returns the original, because
        /// images are never enlarged. A first request for 32x32 queues a job and returns null; once
        /// Reload has fired, the same call returns the scaled image.
        /// </summary>
        public Image GetImage(int width, int height)
        {
            if (Math.Min(width, height) < 0) return null;

            if (!isResizing)
            {
                // Schon angelegt?
                var image = this.convertedImages.Where(x => x.Key.Width == width && x.Key.Height == height).Select(x => x.Value).FirstOrDefault();
                if (image != null) return image;

                if (this.Exists && this.OriginalImage != null)
                {
                    // zu klein?
                    if (originalWidth <= width && originalHeight <= height)
                    {
                        return this.originalImage.Image;
                    }
                    // Resizen!
                    // The flag is set before queuing, so calls that arrive before the job starts
                    // do not queue a second job.
                    this.isResizing = true;
                    System.Threading.ThreadPool.QueueUserWorkItem(GetImageAsync, new Size(width, height));
                }
            }
            return null;
        }

        private void GetImageAsync(object state)
        {
            try
            {
                // The state object is the requested Size that GetImage boxed when it queued the
                // job.
                Size size = (Size)state;
                PrepareImage(size.Width, size.Height);
            }
            catch (Exception ex)
            {
                logger.DebugFormatException(ex, "Resize Image '{0}' fehlerhaft", Name);
                // A failed resize marks the whole resource missing with Error, so later GetImage
                // calls queue nothing and return null.
                this.Exists = false;
                this.Status = AsyncResourceStatus.Error;
            }
            // The flag is cleared whether the job succeeded or failed, so later requests can queue
            // new jobs.
            isResizing = false;
            // This calls the base OnReload to raise Reload without the override, which would
            // dispose the scaled copy that was just added.
            base.OnReload();
        }

        private void PrepareImage(int width, int height)
        {
            var imageResource = this.LoadImageResource(width, height);

            // A cached scaled file counts as current only when its creation time equals the
            // original's. SaveImageResource stamps scaled files with the original's Timestamp, so
            // an updated original makes older scaled files stale.
            if (imageResource.Exists && this.Timestamp == imageResource.Timestamp)
            {
                using (var stream = imageResource.GetStream())
                using (var image = Image.FromStream(stream))
                {
                    // An image read from a stream needs that stream open, so a copy is kept.
                    convertedImages.Add(new Size(width, height), new Bitmap(image));
                }
                logger.DebugFormat("Image from cache '{0}'", this.Name);
            }
            else
            {
                logger.DebugFormat("Resize Image '{0}'", this.Name);
                if (Converter != null)
                {
                    // The converter gets the source and target paths plus both sizes, and the
                    // target file is then read back through LoadInfo and GetStream.
                    Converter.ConvertIcon(this.FullPath, imageResource.FullPath, this.Timestamp, width, height, this.originalWidth, this.originalHeight);
                    imageResource.LoadInfo();
                    using (var stream = imageResource.GetStream())
                    using (var image = Image.FromStream(stream))
                    {
                        convertedImages.Add(new Size(width, height), new Bitmap(image));
                    }
                }
                else
                {
                    // This reads through OriginalImage, so the original is loaded first if it has
                    // not been loaded yet.
                    var converted = ConvertImage(this.OriginalImage.Image, width, height, this.originalWidth, this.originalHeight, true);
                    convertedImages.Add(new Size(width, height), converted);
                    // Writing to the cache sets NewData on the separate scaled-file Resource, so
                    // Reload fires there and not on this image.
                    SaveImageResource(imageResource, converted);
                }
                logger.DebugFormat("Resize Image '{0}' finished", this.Name);
            }
        }
        private Resource LoadImageResource(int width, int height)
        {
            // Only the file name is used as the registry key, so the scaled file resolves directly
            // under TempPath and not in any subfolder of the original.
            var resizeImagePath = ResourceMultiSizeImage.ImageFilePath(this.FullPath, width, height);
            var imageResource = Resource.GetResource(Path.GetFileName(resizeImagePath), this.TempPath);
            imageResource.LoadInfo();

            return imageResource;
        }
        private void SaveImageResource(Resource resource, Image image)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                // PNG is lossless and keeps the alpha channel of scaled icons.
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                resource.UpdateCache(stream.ToArray(), this.Timestamp);
            }
        }

        /// <summary>
        /// The image is fitted inside width by height with its aspect ratio kept and is never
        /// enlarged. Example: a 200x100 original into 50x50 gives xZoom 0.25 and yZoom 0.5, so zoom
        /// is 0.25 and the result is 50x25.
        /// </summary>
        public static Image ConvertImage(Image image, int width, int height, int originalWidth, int originalHeight, bool quality)
        {
            var xZoom = Math.Min((float)width / originalWidth, 1f);
            var yZoom = Math.Min((float)height / originalHeight, 1f);

            var zoom = Math.Min(xZoom, yZoom);
            // The int cast truncates, so each side keeps at least one pixel. For example, 300x1
            // into 100x100 gives 100x1.
            var w = Math.Max((int)(originalWidth * zoom), 1);
            var h = Math.Max((int)(originalHeight * zoom), 1);

            if (w > 0 && h > 0)
            {
                // The caller owns the bitmap; PrepareImage stores it in convertedImages, and
                // LoadImage later disposes it.
                Bitmap result = new Bitmap(w, h);
                using (var g = Graphics.FromImage(result))
                {
                    // The various quality settings will not significantly
                    // improve the resampling of images only shrink them (namely icons)
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;

                    // The whole source is drawn into the destination rectangle, which does the
                    // scaling.
                    g.DrawImage(image, new Rectangle(0, 0, w, h));
                }
                return result;
            }
            return null;
        }

        public static string ImageFilePath(string originalPath, int width, int height)
        {
            // Example: "C:\cache\a.ico" at 32x32 gives "C:\cache\a.ico_32x32.png".
            return Path.Combine(Path.GetDirectoryName(originalPath), Path.GetFileName(originalPath) + "_" + width + "x" + height + ".png");
        }

        private void LoadImage()
        {
            // Exchange returns the previous value, so only the caller that changes 0 to 1 runs the
            // body. A concurrent caller returns at once without loading, and OriginalImage then
            // returns whatever field value is current.
            if (0 == System.Threading.Interlocked.Exchange(ref isLoading, 1))
            {
                try
                {
                    // alte Bilder freigeben
                    foreach (var item in this.convertedImages.Values)
                    {
                        // Scaled copies derive from the old original, so they are disposed along
                        // with it, and GetImage rebuilds them on demand.
                        item.Dispose();
                    }
                    this.convertedImages.Clear();
                    if (this.originalImage != null) this.originalImage.Dispose();
                    if (this.Exists)
                    {
                        // neue Bilder anlegen
                        var image = new UniversalImage();
                        image.SetData(GetStream(), Name.EndsWith(".ico"));  // bei 8bit icons höhere Qualität verwenden
                        // These dimensions drive GetImage's no-enlarge check and the scale ratios
                        // passed to ConvertImage and the converter.
                        this.originalWidth = image.Width;
                        this.originalHeight = image.Height;
                        this.originalImage = image;
                    }
                }
                catch (Exception ex)
                {
                    logger.DebugFormatException(ex, "Image '{0}' fehlerhaft", Name);
                    this.Exists = false;
                    this.Status = AsyncResourceStatus.Error;
                }
                finally
                {
                    // The guard is reset in finally, so a failed load does not block later loads.
                    System.Threading.Interlocked.Exchange(ref isLoading, 0);
                }
            }
        }
    }
    #endregion

    public class ResourceIcon : Resource
    {
        private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Data builds this on first read, and OnReload disposes and clears it.
        /// </summary>
        private IconSet data = null;
        public IconSet Data
        {
            get
            {
                // The result is null when the file is missing or could not be read. Each read
                // retries while the field is null.
                if (this.data == null) LoadIcon();
                return this.data;
            }
        }

        /// <summary>
        /// Ermittelt die Konfiguration einer bereits bekannten Funktion. 
        /// Wenn keine vorhanden, dann wird eine neue erstellt.
        /// </summary>
        /// <param name="name">Name der Funktion</param>
        /// <returns></returns>
        public new static ResourceIcon GetResource(string name)
        {
            return GetResource(name, null);
        }
        /// <summary>
        /// Ermittelt die Konfiguration einer bereits bekannten Funktion. 
        /// Wenn keine vorhanden, dann wird eine neue erstellt.
        /// </summary>
        /// <param name="name">Name der Funktion</param>
        /// <returns></returns>
        public new static ResourceIcon GetResource(string name, string tempPath)
        {
            ResourceIcon item = allResources.FirstOrDefault(x => x.Name == name) as ResourceIcon;
            if (item == null)
            {
                item = new ResourceIcon();
                item.Name = name;
                item.TempPath = tempPath;
                allResources.Add(item);
            }
            return item;
        }

        /// <summary>
        /// Dropping the set makes the next Data read build it from the rewritten cache file.
        /// </summary>
        protected override void OnReload()
        {
            if (this.data != null) this.data.Dispose();
            this.data = null;
            base.OnReload();
        }

        private void LoadIcon()
        {
            // Exists is set only by LoadInfo and the failure paths, so LoadInfo must have run
            // before Data can return an icon set.
            if (this.Exists)
            {
                try
                {
                    this.data = new IconSet(GetStream());
                }
                catch (Exception ex)
                {
                    logger.DebugFormatException(ex, "Icon im Cache '{0}' ist fehlerhaft.", Name);
                    this.Exists = false;
                    this.Status = AsyncResourceStatus.Error;
                }

            }
        }
    }
}
