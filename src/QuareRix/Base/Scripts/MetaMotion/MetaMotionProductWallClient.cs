/*
 * Drives a product model parented to a motion sensor. Each frame it removes a calibration rotation
 * from the sensor and keeps a sliding window of the sensor's rotations. When that window shows a
 * shake, it switches the model to another appearance from Appearances.json by firing one
 * material-change trigger for each listed part. Shake detection takes the x, y and z components of
 * the windowed quaternions one at a time, finds their alternating peaks and valleys, and counts
 * the swings between neighbours that reach a threshold. In replay mode the model grows from zero
 * scale to its starting scale, and shrinks back to zero once the replay ends. AStart loads the
 * appearances and records the calibration rotation and the starting scale that AUpdate then reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using UnityEngine.Networking;


namespace QuareRix.Base.Scripts.MetaMotion
{
    public class MetaMotionProductWallClient : AMetaMotionClient
    {
        /// <summary>
        /// Model that AStart reparents under m_sensor and that replay mode scales; its x scale
        /// stands for its uniform scale.
        /// </summary>
        public GameObject m_object;

        /// <summary>
        /// Parsed Appearances.json; each entry is read for a PartDefinitions array of objects with
        /// MeshName and MaterialName.
        /// </summary>
        private SimpleJSON.JSONArray m_appearances;
        /// <summary>
        /// Index of the appearance now shown; it starts at 0, so the first SetNextAppearance moves
        /// to entry 1, not 0.
        /// </summary>
        private int m_appearanceIndex = 0;
        public bool m_randomizeAppearances = false;
        

        /// <summary>
        /// Starts as identity; AStart and the C key replace it with the model's world rotation, and
        /// AUpdate removes it from the sensor rotation every frame.
        /// </summary>
        private Quaternion m_calibrationQuaternion = new Quaternion(0, 0, 0, 1);

        enum Direction {
            Undefined,
            Increasing,
            Decreasing,
        };
        
        /// <summary>
        /// Serves both as the length of the rotation window and as the number of frames detection
        /// pauses after a shake.
        /// </summary>
        public int m_shakeDetectionFrameNumber = 10;
        /// <summary>
        /// Smallest difference in one quaternion component between a peak and the next valley, or a
        /// valley and the next peak, that counts as a swing.
        /// </summary>
        const float k_threshold = 0.01f;
        
        /// <summary>
        /// Number of swings in one component that makes a shake; one up-down-up wave gives only 2
        /// (see PeaksAndValleysThresholdCount).
        /// </summary>
        public int m_minMaxNumberInShake = 3;
        /// <summary>
        /// Holds the last m_shakeDetectionFrameNumber sensor rotations, oldest first.
        /// </summary>
        private Queue<Quaternion> m_shakeDetectionQuaternions = new Queue<Quaternion>();
        /// <summary>
        /// Cooldown counter, so that one shake still in the window does not switch the appearance
        /// again on the next frames.
        /// </summary>
        int m_pauseShakeDetectionForFrames = 0;

        public bool m_saveImages;
        public Camera m_mainCamera;
        public RenderTexture m_renderTexture;
        /// <summary>
        /// Running number used in the saved image file names.
        /// </summary>
        private int m_cameraIndex;

        /// <summary>
        /// Target uniform scale for the replay grow-in, taken from the model's x scale in AStart.
        /// </summary>
        float m_initialObjectScale = 1f;
        /// <summary>
        /// Scale added or removed per frame while growing or shrinking in replay mode.
        /// </summary>
        public float m_scaleStep = 2f;

        /// <summary>
        /// Set once the first replay frame has been consumed; until then AUpdate returns early.
        /// </summary>
        private bool m_positionInitialized;

        /// <summary>
        /// The single trigger on which all appearance changes are fired.
        /// </summary>
        private MetaMotionProductWallClientTriggerImpl m_internalTrigger = new MetaMotionProductWallClientTriggerImpl();

        protected override ATrigger Trigger
        {
            get
            {
                return this.m_internalTrigger;
            }
        }

        protected override void AAwake()
        {

        }

        public override void AStart()
        {
            // The path is relative to the process working directory; the root is cast to a JSON
            // array, so the file must hold a top-level array.
            using (System.IO.StreamReader r = new System.IO.StreamReader("Appearances.json"))
            {
	            string  json = r.ReadToEnd();
	            m_appearances =  (SimpleJSON.JSONArray)SimpleJSON.JSON.Parse(json);
            }

            if (m_useReplayMode)
            {
	            // Remember the authored scale, then hide the model at zero scale so it can grow in
	            // later.
	            m_initialObjectScale = m_object.transform.localScale.x;
	            m_object.transform.localScale = Vector3.zero;
                // The first AUpdate reads this flag, clears it and marks the position initialized;
                // the grow-in starts on the frame after.
                m_replayMove = true;
            }
            

            // Parenting makes the model follow the sensor's rotation and position.
            this.m_object.transform.parent = m_sensor.transform;

            // Read after parenting, so the model's current world rotation becomes the neutral
            // orientation.
            m_calibrationQuaternion = m_object.transform.rotation;
        }

        public override void AUpdate()
        {
			// The first replay frame only consumes the flag set in AStart and returns, skipping
			// detection, image saving and key handling for that frame.
			if (m_useReplayMode && !m_positionInitialized)
			{
				if (m_replayMove)
				{
					m_replayMove = false;
					m_positionInitialized = true;
				}
				else
				{
					Debug.LogWarning("Replay move is false, position will never be initialized");
				}
				return;
			}
			
            // Grow-in: while m_replayMove is false the scale rises by m_scaleStep per frame, and
            // it is snapped to the initial scale once it reaches or passes it. Example: initial
            // scale 1 and step 2 give 2 on the first frame, then 1 with m_replayMove true on the
            // next.
            if (m_useReplayMode && !m_replayMove)
            {
	            float currentScale = m_object.transform.localScale.x;
	            if (currentScale >= m_initialObjectScale)
	            {
		            m_object.transform.localScale = new Vector3(m_initialObjectScale, m_initialObjectScale, m_initialObjectScale);
		            m_replayMove = true;
	            }
	            else
	            {
	                currentScale += m_scaleStep;
		            m_object.transform.localScale = new Vector3(currentScale, currentScale, currentScale);
	            }
            }
			else if (m_useReplayMode && m_replayEnded)
			{
				// Shrink-out after the replay ends: the scale drops by m_scaleStep per frame and
				// is clamped at 0.
				float currentScale = m_object.transform.localScale.x;
				if (currentScale <= 0)
				{
					m_object.transform.localScale = Vector3.zero;
				}
				else
				{
					currentScale = Mathf.Max(currentScale - m_scaleStep, 0f);
					m_object.transform.localScale = new Vector3(currentScale, currentScale, currentScale);
				}
			}
			else
			{
				// Pre-multiplying by the inverse removes the calibration, and the result is
				// written back into the sensor transform every frame.
				this.m_sensor.transform.rotation = Quaternion.Inverse(m_calibrationQuaternion) * this.m_sensor.transform.rotation;

				// Sliding window: enqueue the newest rotation and drop the oldest once the count
				// exceeds the window length.
				m_shakeDetectionQuaternions.Enqueue(this.m_sensor.transform.rotation);
				if (m_shakeDetectionQuaternions.Count > m_shakeDetectionFrameNumber)
				{
					m_shakeDetectionQuaternions.Dequeue();
				}

				// The window keeps filling during the pause, so detection resumes on a full window
				// of rotations taken after the last shake.
				if (m_pauseShakeDetectionForFrames > 0)
				{
					m_pauseShakeDetectionForFrames--;
				}
				else if (DetectShakeEvent())
				{
					if (m_randomizeAppearances)
					{
						SetRandomAppearance();
					}
					else
					{
						SetNextAppearance();
					}
					// Pause for one window length.
					m_pauseShakeDetectionForFrames = m_shakeDetectionFrameNumber;
				}
			}

            if (m_saveImages)
            {
                // The camera is pointed at m_renderTexture and rendered explicitly; the target
                // texture is not reset afterwards.
                m_mainCamera.targetTexture = m_renderTexture;
                m_mainCamera.Render();

                // Quality 100 selects JPG, and the index is zero-padded to six digits, e.g.
                // generated_files/image_000042.jpg.
                SaveAsFile( m_mainCamera.targetTexture, "generated_files/image_" + m_cameraIndex.ToString("D6"), 100);
                m_cameraIndex++;
            }
	            


            if (Input.GetKeyDown(KeyCode.C))
            {
                // Recalibrate: the model's current world rotation becomes the new neutral
                // orientation.
                m_calibrationQuaternion = this.m_object.transform.rotation;
            }
            if (Input.GetKeyDown(KeyCode.N))
            {
                // SetNextAppearance also guards against this, but here the empty case is logged
                // and the frame ends.
                if (m_appearances == null || m_appearances.Count == 0)
                {
                    Debug.LogFormat("Appearances list is null or empty");
                    return;
                }


                SetNextAppearance();
            }
        }


        /// <summary>
        /// Advances cyclically, so with 3 entries the index goes 0, 1, 2, 0, and fires one material
        /// change for each part of the new entry; does nothing if the list is missing or empty.
        /// </summary>
        private void SetNextAppearance()
        {
	        if (m_appearances != null && m_appearances.Count > 0)
	        {
		        m_appearanceIndex = (m_appearanceIndex + 1) % m_appearances.Count;
		        var parts = m_appearances[m_appearanceIndex]["PartDefinitions"];

		        foreach (var part in parts.Children)
		        {
			        string meshName = part["MeshName"].Value;
			        string materialName = part["MaterialName"].Value;
			        m_internalTrigger.TriggerMaterialChange(meshName, materialName);
		        }
	        }
        }

        /// <summary>
        /// Needs at least two entries, because the loop below redraws until the index differs from
        /// the current one; with fewer entries nothing happens.
        /// </summary>
        private void SetRandomAppearance()
        {
	        if (m_appearances != null && m_appearances.Count > 1)
	        {
		        int newAppearanceIndex = m_appearanceIndex;
		        while (newAppearanceIndex == m_appearanceIndex)
		        {
			        // With int arguments the upper bound is exclusive, giving 0 to Count-1.
			        newAppearanceIndex = UnityEngine.Random.Range(0, m_appearances.Count);
		        }
		        
		        m_appearanceIndex = newAppearanceIndex;
		        var parts = m_appearances[m_appearanceIndex]["PartDefinitions"];

		        foreach (var part in parts.Children)
		        {
			        string meshName = part["MeshName"].Value;
			        string materialName = part["MaterialName"].Value;
			        m_internalTrigger.TriggerMaterialChange(meshName, materialName);
		        }
	        }
        }
        
        
        
        /// <summary>
        /// Returns false until the window is full. Then x, y and z are tested in that order, and
        /// the first component with at least m_minMaxNumberInShake swings of k_threshold or more
        /// returns true; w is not checked.
        /// </summary>
        public bool DetectShakeEvent()
        {
            if (m_shakeDetectionQuaternions.Count == m_shakeDetectionFrameNumber)
            {
                {
                    float[] values = m_shakeDetectionQuaternions.Select((o) => o.x).ToArray();

                    FindLocalMinimaAndMaxima(values, out List<int> peakIndices, out List<int> valleyIndices);
                    
                    int thresholdCount = PeaksAndValleysThresholdCount(values, peakIndices, valleyIndices, k_threshold);

                    if (thresholdCount >= m_minMaxNumberInShake)
                    {
                        return true;
                    }
                }

                {
                    float[] values = m_shakeDetectionQuaternions.Select((o) => o.y).ToArray();

                    FindLocalMinimaAndMaxima(values, out List<int> peakIndices, out List<int> valleyIndices);
                    
                    int thresholdCount = PeaksAndValleysThresholdCount(values, peakIndices, valleyIndices, k_threshold);

                    if (thresholdCount >= m_minMaxNumberInShake)
                    {
                        return true;
                    }
                }

                {
                    float[] values = m_shakeDetectionQuaternions.Select((o) => o.z).ToArray();

                    FindLocalMinimaAndMaxima(values, out List<int> peakIndices, out List<int> valleyIndices);
                    
                    int thresholdCount = PeaksAndValleysThresholdCount(values, peakIndices, valleyIndices, k_threshold);

                    if (thresholdCount >= m_minMaxNumberInShake)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public override void AOnEnable()
        {
            
        }

        public override void AOnDisable()
        {

        }

        /// <summary>
        /// For each peak, compares it with the first later valley, and for each valley with the
        /// first later peak, counting pairs at least _threshold apart. Example: [0, 0.02, 0, 0.02,
        /// 0] gives peaks [1,3] and valley [2]; 1→2 and 2→3 count, 3 has no later valley, so the
        /// result is 2, below the default 3.
        /// </summary>
        private int PeaksAndValleysThresholdCount(float[] _values, List<int> _peakIndices, List<int> _valleyIndices, float _threshold)
        {
            int thresholdCount = 0;
            
            // The lists already come in ascending order; sorted order makes Find's first match the
            // nearest later index.
            _peakIndices.Sort();
            _valleyIndices.Sort();
            
            if (_peakIndices.Count > 0 && _valleyIndices.Count > 0)
            {
                foreach (var lPeakIndex in _peakIndices)
                {
                    if (lPeakIndex >= 0 && lPeakIndex < _values.Length)
                    {
                        // Find returns 0 when no later valley exists; a real match is greater than
                        // a non-negative peak index, so the > 0 test drops only the no-match case.
                        int lNextValleyIndex = _valleyIndices.Find((_index) => _index > lPeakIndex);
                        if(lNextValleyIndex> 0 && lNextValleyIndex <_values.Length)
                        {
                            if (Math.Abs(_values[lPeakIndex] - _values[lNextValleyIndex]) >= _threshold)
                            {
                                thresholdCount++;
                            }
                        }
                    }
                }
                
                foreach (var lValleyIndex in _valleyIndices)
                {
                    if (lValleyIndex >= 0 && lValleyIndex < _values.Length)
                    {
                        int lNextPeakIndex = _peakIndices.Find((_index) => _index > lValleyIndex);
                        if(lNextPeakIndex> 0 && lNextPeakIndex <_values.Length)
                        {
                            if (Math.Abs(_values[lValleyIndex] - _values[lNextPeakIndex]) >= _threshold)
                            {
                                thresholdCount++;
                            }
                        }
                    }
                }
            }

            return thresholdCount;
        }

        /// <summary>
        /// Walks the series once, tracking rise or fall: a rise turning into a fall marks a peak,
        /// and a fall turning into a rise marks a valley. Equal neighbours continue the current
        /// direction, the last element is never reported, and fewer than two values give empty
        /// lists.
        /// </summary>
        private void FindLocalMinimaAndMaxima(float[] _values, out List<int> _peakIndices, out List<int> _valleyIndices)
        {
            _peakIndices = new List<int>();
            _valleyIndices = new List<int>();
            
            if (_values != null && _values.Length >= 2)
            {
                Direction direction = Direction.Undefined;

                // The initial direction comes from the first pair, and a tie counts as increasing.
                if (_values[1] >= _values[0])
                {
                    direction = Direction.Increasing;
                }
                else
                {
                    direction = Direction.Decreasing;
                }

                for (int i = 0; i < _values.Length-1; )
                {
                    switch (direction)
                    {
                        case Direction.Undefined:
                        {
                            if (_values[i] <= _values[i + 1])
                            {
                                direction = Direction.Increasing;
                            }
                            else
                            {
                                direction = Direction.Decreasing;
                            }
                            break;
                        }

                        case Direction.Increasing:
                        {
                            if (_values[i] <= _values[i + 1])
                            {
                                i++;
                            }
                            else
                            {
                                // The peak is the last index before the drop, so on a plateau such
                                // as [0,1,1,0] the rightmost equal value, index 2, is recorded.
                                _peakIndices.Add(i);
                                direction = Direction.Decreasing;
                                i++;
                            }

                            break;
                        }

                        case Direction.Decreasing:
                        {
                            if (_values[i] >= _values[i + 1])
                            {
                                i++;
                            }
                            else
                            {
                                _valleyIndices.Add(i);
                                direction = Direction.Increasing;
                                i++;
                            }

                            break;
                        }
                    }
                }

            }
        }

        
        /// <summary>
        /// Copies the render texture into a temporary CPU texture and encodes it: quality 0 to 100
        /// gives JPG at that quality, and anything else, such as the default 1000, gives PNG. A
        /// null texture returns null.
        /// </summary>
        private byte[] GetData(RenderTexture _texture, int _quality = 1000)
        {
            byte[] bytes = null;
            if (_texture != null)
            {
                var texture2D = new Texture2D(_texture.width, _texture.height);

                // Read pixels from RenderTexture
                RenderTexture.active = _texture;
                // ReadPixels reads from RenderTexture.active, so the texture is made active first
                // and the active one is reset afterwards.
                texture2D.ReadPixels(new Rect(0, 0, _texture.width, _texture.height), 0, 0);
                RenderTexture.active = null;

                // Encode to JPG/PNG
                if (0 <= _quality && _quality <= 100)
                {
                    bytes = texture2D.EncodeToJPG(_quality);
                }
                else
                {
                    bytes = texture2D.EncodeToPNG();
                }

                UnityEngine.Object.Destroy(texture2D);
            }
            return bytes;
        }
        
        
        /// <summary>
        /// The extension uses the same quality range as GetData; both checks must match for the
        /// extension to fit the encoding.
        /// </summary>
        private void SaveAsFile(RenderTexture _texture, string _filename, int _quality = 1000)
        {
            byte[] bytes = GetData(_texture, _quality);
            string type = string.Empty;

            if (0 <= _quality && _quality <= 100)
            {
                type = ".jpg";
            }
            else
            {
                type = ".png";
            }

            // Creates the folder part of _filename, e.g. generated_files, before writing.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_filename));

            System.IO.File.WriteAllBytes(_filename + type, bytes);
        }

        /// <summary>
        /// Trigger that announces only material-change data; TriggerMaterialChange wraps a mesh
        /// name and a material name and fires them.
        /// </summary>
        class MetaMotionProductWallClientTriggerImpl : ATrigger
        {
            public override IEnumerable<Type> EmittedTriggerDataTypes
            {
                get
                {
                    List<Type> lTypes = new List<Type>();
                    lTypes.Add(typeof(IMaterialChangeTriggerData));
                    return lTypes;
                }
            }
			
            public void TriggerMaterialChange(string _meshName, string _newMaterial)
            {
                this.FireTrigger(new MaterialChangedTriggerData(_meshName, _newMaterial));
            }
            
            
            /// <summary>
            /// Only MeshName and NewMaterial are set; ParentName, Query and VideoTextureInfos keep
            /// their default null.
            /// </summary>
            public class MaterialChangedTriggerData : ATriggerData, IMaterialChangeTriggerData
            {
                public MaterialChangedTriggerData(string _meshName, string _newMaterial)
                {
                    this.MeshName = _meshName;
                    this.NewMaterial = _newMaterial;
                }
                public string ParentName { get; private set; }
                public string MeshName { get; private set; }
                public string NewMaterial { get; private set; }
                public URLQueryData Query { get; private set; }
                public List<VideoTextureInfo> VideoTextureInfos { get; private set; }
            }
        }
    }
}
