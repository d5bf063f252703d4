/*
 * Renders the camera once into a temporary RenderTexture of its pixel size, restores the camera's
 * previous target, reads the pixels back through RenderTexture.active, writes them as a PNG to
 * _path, then destroys both temporaries.
 */
using System.IO;
using UnityEngine;

namespace QuareRix.Test.Scripts
{
    /// <summary>
    /// Renders its camera on demand and writes the image as a PNG file.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class CameraSnapshot : MonoBehaviour
    {
        public void DoCapture(string _path)
        {
            Camera lCamera = GetComponent<Camera>();
            var lTarget = new RenderTexture(lCamera.pixelWidth, lCamera.pixelHeight, 24);
            RenderTexture lPrevious = lCamera.targetTexture;
            lCamera.targetTexture = lTarget;
            lCamera.Render();
            // Restoring right after Render keeps the camera drawing where it did before.
            lCamera.targetTexture = lPrevious;

            var lImage = new Texture2D(lTarget.width, lTarget.height);
            RenderTexture.active = lTarget;
            lImage.ReadPixels(new Rect(0, 0, lTarget.width, lTarget.height), 0, 0);
            RenderTexture.active = null;
            File.WriteAllBytes(_path, lImage.EncodeToPNG());
            Destroy(lImage);
            Destroy(lTarget);
        }
    }
}
