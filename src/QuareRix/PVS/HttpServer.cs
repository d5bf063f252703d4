/*
 * Runs an HTTP service that renders product snapshots on request, on top of the AAsyncHttpServer
 * base. MakeResponse is a coroutine that routes each request by path: getConfig and pauseRender
 * answer at once, while snap loads the product's scene additively in place of the previous one,
 * validates the request parameters, runs the scene's SnapTaker coroutine and streams its bytes
 * back. The name of the loaded product scene and a request counter persist between requests, so
 * each snap decides from the previous one whether a scene swap is needed. GetResponseString maps
 * the root and getConfig paths to fixed body text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;
using QuareRix.Base.Scripts.Common.Triggers;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace QuareRix.PVS
{
    public class HttpServer : AAsyncHttpServer
    {
        [Serializable]
        public class SnapshotScene
        {
            public string m_productName;
            public string m_sceneName;
        }
        /// <summary>
        /// Maps a product name from the "product" query parameter to a scene name; when names
        /// repeat, the first entry wins.
        /// </summary>
        public List<SnapshotScene> m_sceneByProductName = new List<SnapshotScene>();
        /// <summary>
        /// Starts empty, which GetActiveSceneByName treats as "first loaded scene after index 0".
        /// </summary>
        private string m_currentProductSceneName = string.Empty;
        /// <summary>
        /// Gives each snapshot a distinct id, so its data can be fetched from the SnapTaker after
        /// the coroutine finishes.
        /// </summary>
        private int m_snapshotRequestId = 0;

        public bool m_writeDebugLogs;

        protected override ATrigger Trigger => new AggregateTrigger();
        protected override AAction Action => new AggregateAction();

        protected override void InitializeServerPort()
        {
            base.InitializeServerPort();

            // A PVS_PORT value that parses as an integer replaces the base port, for example
            // "8080" gives 8080; an empty or non-numeric value keeps the base port.
            string lPortEnv = Environment.GetEnvironmentVariable("PVS_PORT");
            if (!string.IsNullOrEmpty(lPortEnv))
            {
                if (int.TryParse(lPortEnv, out int lPortFromEnv))
                {
                    m_port = lPortFromEnv;
                }
            }
        }

        /// <summary>
        /// Searches scenes from index 1 upward, so scene 0 is never matched; when nothing matches
        /// the out value is still scene 0 and the result is false. An empty name matches the first
        /// loaded scene, for example with scenes Main and ProductA it returns ProductA.
        /// </summary>
        private bool GetActiveSceneByName(string _name, out Scene _scene)
        {
            bool lFoundScene = false;
            _scene = SceneManager.GetSceneAt(0);
            int lSceneCount = SceneManager.sceneCount;
            for (int i = 1; i < lSceneCount; ++i)
            {
                Scene lScene = SceneManager.GetSceneAt(i);

                if (m_writeDebugLogs) Debug.LogFormat("Scene : {0}", lScene.name);

                if (lScene.name == _name || (string.IsNullOrEmpty(_name) && lScene.isLoaded))
                {
                    _scene = lScene;
                    lFoundScene = true;
                    break;
                }
            }
            return lFoundScene;
        }

        protected override IEnumerator MakeResponse(HttpListenerContext _context, URLQueryData _urlQueryData)
        {
            var lResponse = _context.Response;
            if (_urlQueryData == null)
            {
                Debug.LogWarningFormat("Empty query data");
                // A request without parsed query data gets 400 without reaching any route.
                SendResponse(_context, 400);
                yield break;
            }

            if (m_writeDebugLogs) Debug.LogFormat("{0}: {1}", _urlQueryData.Query, string.Join(",", _urlQueryData.ParameterNames.ToArray()));
            if (_urlQueryData.Query == "/getConfig" || _urlQueryData.Query == "/api/getConfig")
            {
                Debug.LogFormat("Get PVS Render config");

                SendResponse(_context, 200);
                yield break;
            }
            else if (_urlQueryData.Query == "/snap" || _urlQueryData.Query == "/api/snap")
            {
                // get scene parameters
                string lRequestedProductName = string.Empty;
                _urlQueryData.TryGetParameterValue("product", out lRequestedProductName);
                // An absent or unknown product finds no entry and leads to the 403 below.
                SnapshotScene lProductScene = m_sceneByProductName.FirstOrDefault(s => s.m_productName == lRequestedProductName);
                Scene lCurrentProductScene;
                // Looked up before the product check so the current scene is known if a swap is
                // needed.
                bool lIsInitialized = GetActiveSceneByName(m_currentProductSceneName, out lCurrentProductScene);

                if (lProductScene == null)
                {
                    Debug.LogWarningFormat("The product with name {0} is not defined", lRequestedProductName);
                    SendResponse(_context, 403);
                    yield break;
                }
                Scene lRequestProductScene;

                // we need to change the scene if it's either already not loaded OR the previously loaded scene was the wrong one
                if (!GetActiveSceneByName(lProductScene.m_sceneName, out lRequestProductScene))
                {
                    // first unload current scene if needed
                    if (lIsInitialized)
                    {
                        // Frees the snap taker's memory, if the scene has one, before its scene is
                        // unloaded.
                        SnapTaker lSnapTaker = Resources.FindObjectsOfTypeAll<SnapTaker>().FirstOrDefault();
                        if (lSnapTaker != null)
                        {
                            lSnapTaker.FreeMemory();
                        }
                        AsyncOperation lSceneUnload = SceneManager.UnloadSceneAsync(lCurrentProductScene);
                        while (!lSceneUnload.isDone) yield return null;

                        //Remove Probes data
                        if(LightmapSettings.lightProbes != null)
                        {
                            SphericalHarmonicsL2[] lProbes = LightmapSettings.lightProbes.bakedProbes;
                            if (lProbes != null)
                            {
                                // Every baked probe coefficient is zeroed and the array is
                                // assigned back so the cleared values are applied to the lighting
                                // settings.
                                int lProbesCount = LightmapSettings.lightProbes.count;
                                for (int i = 0; i < lProbesCount; ++i)
                                {
                                    lProbes[i].Clear();
                                }
                                LightmapSettings.lightProbes.bakedProbes = lProbes;
                            }
                        }
                    }
                    // load new scene                    
                    string lSceneToLoad = lProductScene.m_sceneName;
                    if (m_writeDebugLogs) Debug.LogFormat("Loading scene {0}...", lSceneToLoad);
                    // Loaded additively so the server's own scene at index 0 stays loaded.
                    AsyncOperation lSceneLoad = SceneManager.LoadSceneAsync(lSceneToLoad, LoadSceneMode.Additive);
                    while (!lSceneLoad.isDone) yield return null;
                    AnimationParser[] lAnimationParsers = Resources.FindObjectsOfTypeAll<AnimationParser>();
                    foreach (var lAnimationParser in lAnimationParsers)
                    {
                        if (m_writeDebugLogs) Debug.LogFormat("AnimationParser");
                        // Parsers in the loaded scene are disabled so they do not sample
                        // animations or write files while snapshots are taken.
                        lAnimationParser.enabled = false;
                    }
                    // Releases assets left by the unloaded scene before the next snapshot.
                    AsyncOperation lUnloading = Resources.UnloadUnusedAssets();
                    while (!lUnloading.isDone) yield return null;
                }

                // Recorded even when no swap happened, so the next request compares against this
                // scene.
                m_currentProductSceneName = lProductScene.m_sceneName;
                if (m_writeDebugLogs) Debug.LogFormat("Scene {0} loaded.", m_currentProductSceneName);

                // Searching with FindObjectsOfTypeAll means an inactive SnapTaker is still found.
                SnapTaker lSceneSnapTaker = Resources.FindObjectsOfTypeAll<SnapTaker>().FirstOrDefault();
                if (lSceneSnapTaker == null)
                {
                    Debug.LogWarningFormat("No snap taker found in scene {0}", lProductScene.m_sceneName);
                    SendResponse(_context, 500);
                    yield break;
                }
                SnapshotParameters lSnapshotParameters;
                SnapshotParameters.ValidationReturnCode lValidationStatus = SnapshotParameters.ValidateRequestParameters(_urlQueryData, out lSnapshotParameters);
                // Any validation code the switch does not list keeps NotImplemented and is sent
                // back as that status.
                StatusCode lStatusCode = StatusCode.NotImplemented;
                switch (lValidationStatus)
                {
                    case SnapshotParameters.ValidationReturnCode.OK:                    
                        lStatusCode = StatusCode.OK;
                        break;
                    case SnapshotParameters.ValidationReturnCode.InvalidParameter:
                    case SnapshotParameters.ValidationReturnCode.MissingParameter:
                    case SnapshotParameters.ValidationReturnCode.MissingOrInvalidParameter:
                        lStatusCode = StatusCode.BadRequest;
                        break;
                    case SnapshotParameters.ValidationReturnCode.IncorrectParameter:
                        // Parameters that parse but cannot be used give 422 rather than 400.
                        lStatusCode = StatusCode.UnprocessableEntity;
                        break;
                }

                if (lStatusCode != StatusCode.OK)
                {
                    SendResponse(_context, (int)lStatusCode);
                    yield break;
                }

                if (m_writeDebugLogs) Debug.LogFormat("Camera parameters: {0}", lSnapshotParameters.m_cameraParameters);

                if (lSceneSnapTaker != null)
                {
                    // The id is taken only after validation passes, so rejected requests do not
                    // use one.
                    int lId = m_snapshotRequestId++;
                    // Yielding the SnapTaker coroutine waits until the snapshot is taken before
                    // its data is read.
                    yield return lSceneSnapTaker.GetSnapshotCoroutine(lId, lSnapshotParameters);

                    byte[] lSnapData = lSceneSnapTaker.GetScreenshotData(lId);
                    if (lSnapData != null)
                    {
                        // The status code is not set here, so HttpListenerResponse's default of
                        // 200 is sent with the image bytes.
                        lResponse.ContentLength64 = lSnapData.Length;
                        Stream lOutput = lResponse.OutputStream;
                        try
                        {
                            lOutput.Write(lSnapData, 0, lSnapData.Length);
                        }
                        catch (IOException e)
                        {
                            // A write failure is only logged; the stream is still closed below.
                            Debug.LogWarningFormat("Exception while trying to send response: {0}", e.Message);
                        }
                        lResponse.OutputStream.Close();
                    }
                    else
                    {
                        Debug.LogWarningFormat("No data generated by snapshot taker");
                        SendResponse(_context, 500);
                    }
                }
            }
            else if (_urlQueryData.Query == "/pauseRender" || _urlQueryData.Query == "/api/pauseRender")
            {
                SendResponse(_context, 200);
                // The 200 is sent before quitting so the client gets an answer.
                Application.Quit();
            }
            else
            {
                Debug.LogWarningFormat("URL Query Data: {0}", _urlQueryData.Query);
                SendResponse(_context, 400);
                yield break;
            }

            yield break;
        }

        public override string GetResponseString(HttpListenerContext _context)
        {
            Debug.Log(_context.Request.RawUrl);
            Debug.Log(_context.Request.Url.AbsolutePath);

            // The root route compares the raw URL exactly, so "/?x=1" falls through to an empty
            // body, while getConfig uses the absolute path and ignores any query string.
            if (_context.Request.RawUrl == "/")
            {
                return "<HTML><BODY> Hello world!</BODY></HTML>";
            }
            else if (_context.Request.Url.AbsolutePath == "/getConfig" || _context.Request.Url.AbsolutePath == "/api/getConfig")
            {
                // Lists the features this server reports as available to clients.
                return "{ \"availableFeatures\": [ \"transparentBackground\", \"solidBackgroundColor\" ] }";
            }

            return string.Empty;
        }
    }
}
