/*
 * Reads a snapshot request's query values into a SnapshotParameters instance, checks them, and
 * later applies the camera part of them to a Unity camera. ValidateRequestParameters reads the
 * values in a fixed order: width, height, format, quality, then the JSON for camera, parts config
 * and background. Each JSON value is URL-unescaped, parsed and checked against an embedded schema
 * and range rules, and the first failure decides the return code. SetPostProcessingEnabled edits
 * the stored camera JSON in place. ApplyParameters reads that same JSON, so a call to it should
 * follow a successful validation, because it casts the schema-required fields without checking
 * them.
 */
using QuareRix.Base.Scripts.Common;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System;
using UnityEngine;
using UnityEngine.PostProcessing;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace QuareRix.PVS
{
    public class SnapshotParameters
    {
        /// <summary>
        /// Result of ValidateRequestParameters. The width or height being absent or unparsable
        /// gives MissingOrInvalidParameter. An absent format or partsconfig gives MissingParameter.
        /// A JSON parse error or schema mismatch gives InvalidParameter. A value outside its range
        /// gives IncorrectParameter.
        /// </summary>
        public enum ValidationReturnCode
        {
            OK,
            InvalidParameter,
            MissingParameter,
            MissingOrInvalidParameter,
            IncorrectParameter
        }


        /// <summary>
        /// After validation the width and the height each lie in 1..8192 pixels.
        /// </summary>
        public int m_width;
        public int m_height;
        /// <summary>
        /// Holds exactly "png" or "jpg" once validation has passed.
        /// </summary>
        public string m_format;
        /// <summary>
        /// Set to -1 when the request has no quality value, otherwise 0..100.
        /// </summary>
        public int m_quality;
        /// <summary>
        /// Null when the request has no cameraparams. Otherwise it is a schema-checked object whose
        /// fieldOfView lies strictly between 0 and 180.
        /// </summary>
        public JObject m_cameraParameters;
        /// <summary>
        /// Set whenever validation returns OK, because parts config is the one mandatory JSON
        /// value.
        /// </summary>
        public JArray m_partsConfig;
        /// <summary>
        /// Null when none of the three background query options is given. Otherwise it always holds
        /// color, shadowDensity and lerpAlphaPower, with defaults filled in for whichever of the
        /// last two the caller left out.
        /// </summary>
        public JObject m_solidBackgroundColorParameters;


        /// <summary>
        /// Writes isEnabled into the camera JSON and creates an empty postprocessingProfile object
        /// first if none exists. It does nothing when no camera parameters were given.
        /// ApplyParameters later reads this flag, and false there disables the
        /// PostProcessingBehaviour.
        /// </summary>
        public void SetPostProcessingEnabled(bool _isEnabled)
        {
            if(m_cameraParameters == null)
                return;

            // The JObject indexer returns null for a missing key, which is what the null check
            // relies on.
            JToken postprocessingProfile = m_cameraParameters["postprocessingProfile"];
            if (postprocessingProfile == null)
            {
                postprocessingProfile = new JObject();
                m_cameraParameters["postprocessingProfile"] = postprocessingProfile;
            }

            // For example, after SetPostProcessingEnabled(false), ApplyParameters sets the camera
            // transform and field of view, disables the behaviour, and returns before touching any
            // effect settings.
            postprocessingProfile["isEnabled"] = _isEnabled;
        }


        /// <summary>
        /// Returns at the first failed check, so after a failure the out instance holds only the
        /// fields read before that point. The out instance is never null, because it is created
        /// before any check runs.
        /// </summary>
        public static ValidationReturnCode ValidateRequestParameters(URLQueryData _urlQueryData, out SnapshotParameters _snapshotParameters)
        {
            _snapshotParameters = new SnapshotParameters();

            // The width parameter has to be there and it has valid
            if(!_urlQueryData.TryGetParameterValue("width", out _snapshotParameters.m_width))
            {
                Debug.LogWarningFormat("Missing or invalid width parameter");
                return ValidationReturnCode.MissingOrInvalidParameter;
            }

            // The bounds are inclusive at 8192 and exclusive at 0. So 8192 passes, while 0 and
            // 8193 return IncorrectParameter.
            if (_snapshotParameters.m_width <= 0 || _snapshotParameters.m_width > 8192)
            {
                Debug.LogWarningFormat("Requested image width is out of bounds: {0}", _snapshotParameters.m_width);
                return ValidationReturnCode.IncorrectParameter;
            }

            // The height parameter has to be there and in valid
            if (!_urlQueryData.TryGetParameterValue("height", out _snapshotParameters.m_height))
            {
                Debug.LogWarningFormat("Missing or invalid height parameter");
                return ValidationReturnCode.MissingOrInvalidParameter;
            }

            if (_snapshotParameters.m_height <= 0 || _snapshotParameters.m_height > 8192)
            {
                Debug.LogWarningFormat("Requested image height is out of bounds: {0}", _snapshotParameters.m_height);
                return ValidationReturnCode.IncorrectParameter;
            }

            // The format parameter has to be there and valid
            if(!_urlQueryData.TryGetParameterValue("format", out _snapshotParameters.m_format))
            {
                Debug.LogWarningFormat("Missing format parameter");
                return ValidationReturnCode.MissingParameter;
            }

            // The comparison is ordinal and case-sensitive, so "PNG" or "jpeg" is rejected.
            if(_snapshotParameters.m_format != "png" && _snapshotParameters.m_format != "jpg")
            {
                Debug.LogWarningFormat("Wrong format parameter");
                return ValidationReturnCode.IncorrectParameter;
            }

            // The quality parameter is optional and when in there, valid
            if(!_urlQueryData.TryGetParameterValue("quality", out _snapshotParameters.m_quality))
                _snapshotParameters.m_quality = -1;
            else
            { 
                // A quality that was given but lies outside 0..100 returns IncorrectParameter with
                // no warning logged. The -1 set above marks an absent value rather than an error.
                if(_snapshotParameters.m_quality < 0 || _snapshotParameters.m_quality > 100)
                    return ValidationReturnCode.IncorrectParameter;
            }

            // These hold the raw query text before it is unescaped and parsed as JSON.
            string strCameraParams;
            string strPartsConfig;
            string strSolidBGColor;

            // The camera parameter is optional, parsed and validated when in, so it becomes possible to use default camera parameters
            if(!_urlQueryData.TryGetParameterValue("cameraparams", out strCameraParams))
            {
                // A missing cameraparams only logs a warning. The field stays null, so
                // ApplyParameters later returns without touching the camera.
                Debug.LogWarningFormat("Missing camera parameters");
                _snapshotParameters.m_cameraParameters = null;
            }
            else
            {
                // Decodes URL escapes so the JSON text can be parsed.
                strCameraParams = WWW.UnEscapeURL(strCameraParams);

                // Exceptions from the parse, from the schema check or from the field-of-view cast
                // all land in the catch below and become InvalidParameter.
                try
                {
                    // JObject.Parse throws when the top-level JSON is not an object, for example
                    // an array.
                    _snapshotParameters.m_cameraParameters = JObject.Parse(strCameraParams);

                    IList<string> errorMessages;
                    if(!_snapshotParameters.ValidateCameraJson(out errorMessages))
                    {
                        var detailedMessage = string.Join(" ", errorMessages.ToArray());
                        Debug.LogWarningFormat("Camera parameters do not match JSON schema: {0}", detailedMessage);
                        return ValidationReturnCode.InvalidParameter;
                    }

                    // The schema requires fieldOfView, so it is present here. Both bounds are
                    // exclusive: 0 and 180 are rejected, while 60 passes.
                    float fov = (float)_snapshotParameters.m_cameraParameters["fieldOfView"];
                    if(fov <= 0.0f || fov >= 180.0f)
                    {
                        Debug.LogWarningFormat("Camera field of view is out of bounds: {0}", fov);
                        return ValidationReturnCode.IncorrectParameter;
                    }
                }
                catch(Exception e)
                {
                    // The logged text is the unescaped JSON, not the raw query value.
                    Debug.LogWarningFormat("Could not parse camera parameters: {0}. {1}", strCameraParams, e.Message);
                    return ValidationReturnCode.InvalidParameter;
                }
            }

            // The parts configuration is mandatory, parsed and validated
            if(!_urlQueryData.TryGetParameterValue("partsconfig", out strPartsConfig))
            {
                // Unlike the camera, the parts configuration is mandatory, so its absence fails
                // the whole request.
                Debug.LogWarningFormat("Could not find parts configuration parameters");
                return ValidationReturnCode.MissingParameter;
            }
            else
            {
                strPartsConfig = WWW.UnEscapeURL(strPartsConfig);

                try
                {
                    // JArray.Parse needs a top-level JSON array and throws on an object, which the
                    // catch below turns into InvalidParameter.
                    _snapshotParameters.m_partsConfig = JArray.Parse(strPartsConfig);

                    IList<string> errorMessages;
                    if(!_snapshotParameters.ValidatePartsConfigJson(out errorMessages))
                    {
                        var detailedMessage = string.Join(" ", errorMessages.ToArray());
                        Debug.LogWarningFormat("Parts config do not match JSON schema: {0}", detailedMessage);

                        return ValidationReturnCode.InvalidParameter;
                    }
                }
                catch(Exception e)
                {
                    Debug.LogWarningFormat("Could not parse parts config: {0}. {1}", strPartsConfig, e.Message);
                    return ValidationReturnCode.InvalidParameter;
                }
            }

            // The solid background color parameters are optional, allows different ways to configure it
            if(_urlQueryData.TryGetParameterValue("solidbackgroundcolorparams", out strSolidBGColor))
            {
                // This JSON form takes priority. The plain solidBackgroundColor and
                // transparentBackground values are looked at only when solidbackgroundcolorparams
                // is absent.
                strSolidBGColor = WWW.UnEscapeURL(strSolidBGColor);

                try
                {
                    _snapshotParameters.m_solidBackgroundColorParameters = JObject.Parse(strSolidBGColor);

                    IList<string> errorMessages;
                    if(!_snapshotParameters.ValidateSolidBackgroundColorParamsJson(out errorMessages))
                    {
                        var detailedMessage = string.Join(" ", errorMessages.ToArray());
                        Debug.LogWarningFormat("Camera parameters do not match JSON schema: {0}", detailedMessage);

                        return ValidationReturnCode.InvalidParameter;
                    }

                    // A missing shadowDensity defaults to 0.5. A given value must lie in 0..1
                    // inclusive, so 1.2 returns IncorrectParameter.
                    if(_snapshotParameters.m_solidBackgroundColorParameters["shadowDensity"] == null)
                        _snapshotParameters.m_solidBackgroundColorParameters["shadowDensity"] = .5f;
                    else
                    {
                        float shadowDensity = (float)_snapshotParameters.m_solidBackgroundColorParameters["shadowDensity"];
                        if(shadowDensity < 0.0f || shadowDensity > 1.0f)
                        {
                            Debug.LogWarningFormat("Shadow density must be between 0 and 1. Current value is {0}", shadowDensity);
                            return ValidationReturnCode.IncorrectParameter;
                        }
                    }

                    // A missing lerpAlphaPower defaults to 0.5. Only a lower bound of 0 is
                    // enforced, so 0 and 1000 pass while -0.1 is rejected.
                    if(_snapshotParameters.m_solidBackgroundColorParameters["lerpAlphaPower"] == null)
                        _snapshotParameters.m_solidBackgroundColorParameters["lerpAlphaPower"] = .5f;
                    else
                    {
                        float lerpAlphaPower = (float)_snapshotParameters.m_solidBackgroundColorParameters["lerpAlphaPower"];
                        if(lerpAlphaPower < 0.0f)
                        {
                            Debug.LogWarningFormat("Lerp alpha power must be greater than 0. Current value is {0}", lerpAlphaPower);
                            return ValidationReturnCode.IncorrectParameter;
                        }
                    }
                }
                catch(Exception e)
                {
                    Debug.LogWarningFormat("Could not parse solid background color parameters: {0}. {1}", strSolidBGColor, e.Message);
                    return ValidationReturnCode.InvalidParameter;
                }
            }
            else
            {
                // Reached only without solidbackgroundcolorparams. A plain solidBackgroundColor
                // string wins over transparentBackground, and the first option found alone sets
                // the background parameters.
                string strBackgroundColor;
                if(_urlQueryData.TryGetParameterValue("solidBackgroundColor", out strBackgroundColor))
                {
                    _snapshotParameters.m_solidBackgroundColorParameters = new JObject();
                    // The color text is stored as given, with no schema or format check. It gets
                    // the same 0.5 defaults as the JSON path.
                    _snapshotParameters.m_solidBackgroundColorParameters["color"] = strBackgroundColor;
                    _snapshotParameters.m_solidBackgroundColorParameters["shadowDensity"] = .5f;
                    _snapshotParameters.m_solidBackgroundColorParameters["lerpAlphaPower"] = .5f;
                }
                else
                {
                    bool transparentBG;
                    // Which branch runs depends only on TryGetParameterValue returning true. The
                    // value in transparentBG is not read afterwards.
                    if(_urlQueryData.TryGetParameterValue("transparentBackground", out transparentBG))
                    {
                        _snapshotParameters.m_solidBackgroundColorParameters = new JObject();
                        // This branch uses fixed values in place of the 0.5 defaults of the other
                        // paths: shadowDensity 0 and lerpAlphaPower 1000.
                        _snapshotParameters.m_solidBackgroundColorParameters["color"] = "00000000";
                        _snapshotParameters.m_solidBackgroundColorParameters["shadowDensity"] = .0f;
                        _snapshotParameters.m_solidBackgroundColorParameters["lerpAlphaPower"] = 1000f;
                    }
                    else
                    {
                        // No background option was given, so the field is null for callers to
                        // test.
                        _snapshotParameters.m_solidBackgroundColorParameters = null;
                    }
                }
            }


            // Reaching this point means width, height, format and parts config all passed. The
            // camera and background parameters may still be null.
            return ValidationReturnCode.OK;
        }


        // Checks if all the necessary data is there and is in the right format
        private bool ValidateCameraJson(out IList<string> _errorMessages)
        {
            // The schema text is parsed again on every call. Its property-level 'required' flags
            // follow the JSON Schema draft 3 style that the Newtonsoft JsonSchema class reads.
            JsonSchema jsonSchema = JsonSchema.Parse(k_cameraJsonSchema);
            // IsValid collects every violation into _errorMessages, and the caller joins them with
            // spaces for its warning.
            return m_cameraParameters.IsValid(jsonSchema, out _errorMessages);
        }
        /// <summary>
        /// Requires fieldOfView and the six numbers Tx, Ty, Tz, Rx, Ry and Rz.
        /// postprocessingProfile and each effect section inside it are optional, but any effect
        /// section that is present must carry all of its listed fields. Extra properties are not
        /// rejected.
        /// </summary>
        private const string k_cameraJsonSchema =
        @"{
            'description': 'A camera',
            'type':'object',
            'properties': {
                'name': {'type':'string'},
                'viewId': {'type':['string', 'integer']},
                'fieldOfView': {'type':'number', 'required': true},
                'Tx': {'type':'number', 'required': true},
                'Ty': {'type':'number', 'required': true},
                'Tz': {'type':'number', 'required': true},
                'Rx': {'type':'number', 'required': true},
                'Ry': {'type':'number', 'required': true},
                'Rz': {'type':'number', 'required': true},
                'postprocessingProfile': {
                  'type':'object',
                  'properties': {
                      'isEnabled': {'type':'boolean'},
                      'dof': {
                        'type':'object',
                        'properties': {
                            'focusDistance': {'type':'number', 'required': true},
                            'aperture': {'type':'number', 'required': true},
                            'useCameraFov': {'type':'boolean', 'required': true},
                            'focalLength': {'type':'number', 'required': true},
                            'kernelSize': {'type':'string', 'enum': ['Small', 'Medium', 'Large', 'VeryLarge'], 'required': true}
                        }
                      },
                      'bloom': {
                        'type':'object',
                        'properties': {
                            'intensity': {'type':'number', 'required': true},
                            'threshold': {'type':'number', 'required': true},
                            'softKnee': {'type':'number', 'required': true},
                            'radius': {'type':'number', 'required': true},
                            'antiFlicker': {'type':'boolean', 'required': true}
                        }
                      },
                      'ao': {
                        'type':'object',
                        'properties': {
                            'isEnabled': {'type':'boolean', 'required': true},
                            'intensity': {'type':'number', 'required': true},
                            'radius': {'type':'number', 'required': true},
                            'sampleCount': {'type':'string', 'enum': ['Lowest', 'Low', 'Medium', 'High'], 'required': true},
                            'downsampling': {'type':'boolean', 'required': true},
                            'forceForwardCompatibility': {'type':'boolean', 'required': true},
                            'highPrecision': {'type':'boolean', 'required': true},
                            'ambientOnly': {'type':'boolean', 'required': true}
                        }
                      },
                      'ssr': {
                        'type':'object',
                        'properties': {
                            'isEnabled': {'type':'boolean', 'required': true},
                            'blendtype': {'type':'string', 'enum': ['PhysicallyBased', 'Additive'], 'required': true},
                            'reflectionquality': {'type':'string', 'enum': ['High', 'Low'], 'required': true},
                            'maxdistance': {'type':'number', 'required': true},
                            'iterationcount': {'type':'number', 'required': true},
                            'stepsize': {'type':'number', 'required': true},
                            'widthmodifier': {'type':'number', 'required': true},
                            'reflectionblur': {'type':'number', 'required': true},
                            'reflectbackfaces': {'type':'boolean', 'required': true},
                            'reflectionmultiplier': {'type':'number', 'required': true},
                            'fadedistance': {'type':'number', 'required': true},
                            'fresnelfade': {'type':'number', 'required': true},
                            'fresnelfadepower': {'type':'number', 'required': true},
                            'intensity': {'type':'number', 'required': true},
                        }
                      }
                   }
                }
            }
        }";

        /// <summary>
        /// Checks m_partsConfig against the parts schema and reports each violation through
        /// _errorMessages.
        /// </summary>
        private bool ValidatePartsConfigJson(out IList<string> _errorMessages)
        {
            JsonSchema jsonSchema = JsonSchema.Parse(k_partsConfigJsonSchema);
            return m_partsConfig.IsValid(jsonSchema, out _errorMessages);
        }
        /// <summary>
        /// Each array item needs a material string and a params array. Every param needs a name, a
        /// type of color, texture or float, and a value given as a string even for the float type.
        /// The part name is optional.
        /// </summary>
        private const string k_partsConfigJsonSchema =
        @"{
            'description': 'Parts config',
            'type':'array',
            'items': {
                'type': 'object',
                'properties': {
                    'part': {'type':'string'},
                    'material': {'type':'string', 'required': true},
                    'params': {
                        'type': 'array',
                        'items': {
                            'type': 'object',
                            'properties': {
                                'name': {'type':'string', 'required': true},
                                'type': {'type':'string', 'enum': ['color', 'texture', 'float'], 'required': true},
                                'value': {'type':'string', 'required': true}
                            }
                        },
                    'required': true}
                    }
                }
            }
        }";

        /// <summary>
        /// Checks the parsed background JSON before the caller fills in defaults for the optional
        /// numbers.
        /// </summary>
        private bool ValidateSolidBackgroundColorParamsJson(out IList<string> _errorMessages)
        {
            JsonSchema jsonSchema = JsonSchema.Parse(k_solidBackgroundColorParamsJsonSchema);
            return m_solidBackgroundColorParameters.IsValid(jsonSchema, out _errorMessages);
        }
        /// <summary>
        /// Only color is required. The two optional numbers receive their 0.5 defaults from
        /// ValidateRequestParameters after this check.
        /// </summary>
        private const string k_solidBackgroundColorParamsJsonSchema =
        @"{
            'description': 'Background color parameters',
            'type': 'object',
            'properties': {
                'color': {'type':'string', 'required': true},
                'shadowDensity': {'type':'number'},
                'lerpAlphaPower': {'type':'number'}
            }
        }";


        /// <summary>
        /// Does nothing when no camera parameters were given. Otherwise it sets position, rotation
        /// and field of view, then updates the post-processing profile only if the camera has a
        /// PostProcessingBehaviour with a profile.
        /// </summary>
        public void ApplyParameters(Camera _camera)
        {
            if (m_cameraParameters == null)
                return;
            
            // position
            Vector3 position = new Vector3();
            Vector3 rotation = new Vector3();
            // Starts at -1 but is always overwritten from fieldOfView below, before it is assigned
            // to the camera.
            float fov = -1f;
            
            // The transform values and fieldOfView below are read with explicit casts. These rely
            // on the schema check having required them.
            JToken postprocessingProfile = null;
            
            // position & rotation
            float transformPositionX = (float)m_cameraParameters["Tx"];
            float transformPositionY = (float)m_cameraParameters["Ty"];
            float transformPositionZ = (float)m_cameraParameters["Tz"];
            float eulerRotationX = (float)m_cameraParameters["Rx"];
            float eulerRotationY = (float)m_cameraParameters["Ry"];
            float eulerRotationZ = (float)m_cameraParameters["Rz"];
            
            position = new Vector3(transformPositionX, transformPositionY, transformPositionZ);
            rotation = new Vector3(eulerRotationX, eulerRotationY, eulerRotationZ);
            
            // pp profile
            postprocessingProfile = m_cameraParameters["postprocessingProfile"];

            // field of view
            fov = (float)m_cameraParameters["fieldOfView"];

            // assign
            _camera.transform.position = position;
            // Quaternion.Euler takes degrees and rotates around Z, then X, then Y.
            _camera.transform.rotation = Quaternion.Euler (rotation);
            // Validation kept this value strictly between 0 and 180. Unity treats it as the
            // vertical field of view in degrees.
            _camera.fieldOfView = fov;

            // The transform and field of view have already been applied at this point. Only the
            // profile edits below depend on this component being present.
            PostProcessingBehaviour ppB = _camera.GetComponent<PostProcessingBehaviour>();
            if(ppB == null || ppB.profile == null)
                return;
            
            // Without a postprocessingProfile, the else branch below disables only depth of field
            // and bloom, leaving AO and SSR as they were.
            if(postprocessingProfile != null)
            {
                bool ppEnabled = true;
                // A missing isEnabled counts as enabled, so only an explicit false turns
                // post-processing off.
                if(postprocessingProfile["isEnabled"] != null && !(bool)postprocessingProfile["isEnabled"])
                    ppEnabled = false;
                
                if(!ppEnabled)
                {
                    ppB.enabled = false;
                    // Returning here leaves every effect model as the previous call left it.
                    return;
                }
                else
                {
                    ppB.enabled = true;
                }

                // DOF 
                JToken tmpDOFProfile = postprocessingProfile["dof"];
                // A present dof section overwrites all five settings and enables the effect, while
                // an absent one disables it.
                if(tmpDOFProfile != null)
                {
                    // read current values
                    DepthOfFieldModel.Settings settings = ppB.profile.depthOfField.settings;

                    settings.focusDistance = (float)tmpDOFProfile["focusDistance"];
                    settings.aperture = (float)tmpDOFProfile["aperture"];
                    settings.useCameraFov = (bool)tmpDOFProfile["useCameraFov"];
                    settings.focalLength = (float)tmpDOFProfile["focalLength"];
                    // Enum.Parse is case-sensitive and throws on an unknown name. The schema enum
                    // limits kernelSize to the four listed names.
                    settings.kernelSize = (DepthOfFieldModel.KernelSize)Enum.Parse(typeof(DepthOfFieldModel.KernelSize), (string)tmpDOFProfile["kernelSize"]);

                    // The settings were edited on a local copy, so they must be assigned back for
                    // the profile to change.
                    ppB.profile.depthOfField.settings = settings;
                    ppB.profile.depthOfField.enabled = true;
                }
                else
                    ppB.profile.depthOfField.enabled = false;


                // BLOOM
                JToken tmpBLOOMProfile = postprocessingProfile["bloom"];
                if(tmpBLOOMProfile != null)
                {
                    // read current values
                    BloomModel.Settings settings = ppB.profile.bloom.settings;

                    // The bloom values sit in the nested bloom group of the settings, and the
                    // whole settings value is written back below.
                    settings.bloom.intensity = (float)tmpBLOOMProfile["intensity"];
                    settings.bloom.threshold = (float)tmpBLOOMProfile["threshold"];
                    settings.bloom.softKnee = (float)tmpBLOOMProfile["softKnee"];
                    settings.bloom.radius = (float)tmpBLOOMProfile["radius"];
                    settings.bloom.antiFlicker = (bool)tmpBLOOMProfile["antiFlicker"];

                    ppB.profile.bloom.settings = settings;
                    ppB.profile.bloom.enabled = true;
                }
                else
                    ppB.profile.bloom.enabled = false;


                // AO
                JToken tmpAOProfile = postprocessingProfile["ao"];
                // Unlike depth of field and bloom, AO's enabled state comes from its own isEnabled
                // field and not from whether the section is present.
                if (tmpAOProfile != null)
                {
                    AmbientOcclusionModel.Settings settings = ppB.profile.ambientOcclusion.settings;

                    settings.intensity = (float)tmpAOProfile["intensity"];
                    settings.radius = (float)tmpAOProfile["radius"];
                    AmbientOcclusionModel.SampleCount parsedValue;

                    // When TryParseEnum returns false, sampleCount keeps whatever value the
                    // profile already had.
                    if (Helpers.TryParseEnum<AmbientOcclusionModel.SampleCount>((string)tmpAOProfile["sampleCount"],
                        out parsedValue))
                    {
                        settings.sampleCount = parsedValue;
                    }

                    settings.downsampling = (bool)tmpAOProfile["downsampling"];
                    settings.forceForwardCompatibility = (bool)tmpAOProfile["forceForwardCompatibility"];
                    settings.highPrecision = (bool)tmpAOProfile["highPrecision"];
                    settings.ambientOnly = (bool) tmpAOProfile["ambientOnly"];

                    ppB.profile.ambientOcclusion.settings = settings;
                    ppB.profile.ambientOcclusion.enabled = (bool) tmpAOProfile["isEnabled"];
                }
                else
                {
                    // With no ao section, AO settings and enabled state stay as they were.
                    Debug.LogWarning("No AO PP Profile set for this camera, State is untouched");
                }


                // SSR
                JToken tmpSSRProfile = postprocessingProfile["ssr"];
                // As with AO, SSR's enabled state follows its own isEnabled field, and settings
                // are written back only when the section is present.
                if(tmpSSRProfile != null)
                {
                    ScreenSpaceReflectionModel.Settings settings = ppB.profile.screenSpaceReflection.settings;

                    ScreenSpaceReflectionModel.SSRReflectionBlendType parsedBlendType;
                    // The blend type and the reflection quality are each overwritten only when
                    // their text parses. Otherwise the previous values stay.
                    if(Helpers.TryParseEnum((string)tmpSSRProfile["blendtype"], out parsedBlendType))
                        settings.reflection.blendType = parsedBlendType;
                    
                    ScreenSpaceReflectionModel.SSRResolution parsedReflectionQuality;
                    if(Helpers.TryParseEnum((string)tmpSSRProfile["reflectionquality"], out parsedReflectionQuality))
                        settings.reflection.reflectionQuality = parsedReflectionQuality;

                    settings.reflection.maxDistance = (float)tmpSSRProfile["maxdistance"];
                    // iterationcount and stepsize are plain numbers in the schema but are cast to
                    // int here.
                    settings.reflection.iterationCount = (int)tmpSSRProfile["iterationcount"];
                    settings.reflection.stepSize = (int)tmpSSRProfile["stepsize"];
                    settings.reflection.widthModifier = (float)tmpSSRProfile["widthmodifier"];
                    settings.reflection.reflectionBlur = (float)tmpSSRProfile["reflectionblur"];
                    settings.reflection.reflectBackfaces = (bool)tmpSSRProfile["reflectbackfaces"];

                    settings.intensity.reflectionMultiplier = (float)tmpSSRProfile["reflectionmultiplier"];
                    settings.intensity.fadeDistance = (float)tmpSSRProfile["fadedistance"];
                    settings.intensity.fresnelFade = (float)tmpSSRProfile["fresnelfade"];
                    settings.intensity.fresnelFadePower = (float)tmpSSRProfile["fresnelfadepower"];

                    // The top-level ssr intensity feeds the screen edge mask, not the intensity
                    // group set above.
                    settings.screenEdgeMask.intensity = (float)tmpSSRProfile["intensity"];

                    ppB.profile.screenSpaceReflection.settings = settings;
                    ppB.profile.screenSpaceReflection.enabled = (bool)tmpSSRProfile["isEnabled"];
                }
                else
                {
                    // With no ssr section, SSR settings and enabled state stay as they were.
                    Debug.LogWarning("No SSR PP Profile set for this camera, State is untouched");
                }

            }
            else
            {
                // Only depth of field and bloom are switched off here. The behaviour itself stays
                // as it was, and AO and SSR are untouched.
                ppB.profile.depthOfField.enabled = false;
                ppB.profile.bloom.enabled = false;
            }
        }
    }
}
