/*
 * Drives material changes on the showroom product through a MaterialChangeTrigger, HTTP requests
 * and keys. Each change blends from the current material to the new one. A clone of the part,
 * named "<part>(Clone)", carries the new material and fades in over the original. When the blend
 * ends the clone is gone and the original holds the new material. Part finds the original renderer
 * and Copy the clone. Query data picks the blend's duration, type and shader values, and video
 * texture lists attach players that are prepared during the blend and play once it ends.
 */
using System.Collections.Generic;
using System.Linq;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Triggers;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.Video;
using Xunit;

public class MaterialTests : StandInTest
{
    private readonly MaterialChangeTrigger m_materials = new MaterialChangeTrigger();

    /// <summary>
    /// Both ports come from FreePort, and the scene is started with two frames stepped before each
    /// test so the product and its definitions are in place.
    /// </summary>
    public MaterialTests()
    {
        Scenes.HttpPort = FreePort();
        Scenes.BrandingPort = FreePort();
        EventManager.Instance.RegisterTrigger(m_materials);
        Player.Start("showroom");
        Frames(2);
    }

    private static MeshRenderer Part(string _name)
    {
        return Find<MeshRenderer>("Product/" + _name);
    }

    private static MeshRenderer Copy(string _name)
    {
        // Clones get Unity's "(Clone)" suffix; the null-conditional yields null once the clone is
        // destroyed or inactive, since GameObject.Find skips both.
        return GameObject.Find("Product/" + _name + "(Clone)")?.GetComponent<MeshRenderer>();
    }

    [Fact]
    public void MatCommandBlendsTheMeshToACopyOfTheNamedMaterial()
    {
        // The route names mesh Cap and material Gold; six frames in, the clone is mid-fade with
        // sorting order 1 while the original stays fully opaque.
        Get("http://127.0.0.1:" + Scenes.HttpPort + "/app/Mat/Cap/Gold");
        Frames(6);
        Assert.Equal(1, Copy("Cap").sortingOrder);
        Assert.InRange(Copy("Cap").sharedMaterial.GetFloat("_AlphaValue"), 0.01f, 0.99f);
        Assert.Equal(1f, Part("Cap").sharedMaterial.GetFloat("_AlphaValue"));

        // 28 frames after the request the blend is over: no clone remains and the original carries
        // the Gold material itself, not an instance.
        Frames(22);
        Assert.Null(Copy("Cap"));
        Assert.Equal("Gold", Part("Cap").sharedMaterial.name);

        // A change that comes while the last one still blends starts its own blend from the start.
        m_materials.SetMaterial("", "Cap", "Silver");
        Frames(18);
        m_materials.SetMaterial("", "Cap", "Black");
        Frames(2);
        Assert.InRange(Copy("Cap").sharedMaterial.GetFloat("_AlphaValue"), 0.01f, 0.3f);
        Assert.Equal(1f, Part("Cap").sharedMaterial.GetFloat("_AlphaValue"));
        // The original holds its own material instance rather than the Gold asset held by
        // MaterialDefinitions.
        Assert.NotSame(Find<MaterialDefinitions>("Product").m_materialByName["Gold"].m_material, Part("Cap").sharedMaterial);
    }

    [Fact]
    public void QueryParametersSetDurationShaderValuesAndFadeOutOld()
    {
        // The query gives a one-second blend that fades the old material out and sets the clone's
        // _Color to 00FF00; _Unknown is not a property of the material and is not added.
        m_materials.SetMaterial("Product", "Body", "Gold", new URLQueryData("", "transition-duration=1&transition-alpha-fadeout-old=1&color._Color=00FF00&float._AlphaValue=0.3&float._Unknown=2"));
        // After 31 frames the original's alpha is about half way down; after 31 more the blend is
        // over and the original holds Gold.
        Frames(31);
        Assert.InRange(Part("Body").sharedMaterial.GetFloat("_AlphaValue"), 0.45f, 0.55f);
        Assert.Equal(new Color(0f, 1f, 0f), Copy("Body").sharedMaterial.color);
        Assert.False(Copy("Body").sharedMaterial.HasProperty("_Unknown"));
        Frames(31);
        Assert.Equal("Gold", Part("Body").sharedMaterial.name);
    }

    [Fact]
    public void UnknownMeshParentOrMaterialChangesNothingAndAFullParentPathReachesANestedProduct()
    {
        // Builds a second Product under /Shop/Hall with its own ChangeMaterialAction and Gold
        // definition, holding one Cap directly and another inside Lid.
        GameObject lNested = Scenes.Child(Scenes.Child(new GameObject("Shop").transform, "Hall").transform, "Product");
        lNested.AddComponent<ChangeMaterialAction>();
        lNested.AddComponent<MaterialDefinitions>().m_materials.Add(new MaterialDefinitions.NamedMaterial { m_name = "Gold", m_material = Scenes.PartMaterial("Gold", Color.white) });
        Scenes.Part(Scenes.Child(lNested.transform, "Lid").transform, "Cap", "Silver");
        MeshRenderer lNestedCap = Scenes.Part(lNested.transform, "Cap", "Silver");
        Frames(1);
        // Lid is not a part of the showroom product, Elsewhere names no parent, Platinum is
        // undefined, and only the full path /Shop/Hall reaches the nested Product's Cap.
        m_materials.SetMaterial("", "Lid", "Gold");
        m_materials.SetMaterial("Elsewhere", "Cap", "Gold");
        m_materials.SetMaterial("", "Cap", "Platinum");
        m_materials.SetMaterial("/Shop/Hall", "Cap", "Gold");
        Frames(30);
        // The showroom Cap keeps its Silver instance and gets no clone, while the nested Cap now
        // has Gold.
        Assert.Equal("Silver (Instance)", Part("Cap").sharedMaterial.name);
        Assert.Null(Copy("Cap"));
        Assert.Equal("Gold", lNestedCap.sharedMaterial.name);
    }

    [Fact]
    public void HideAndShowFadeTheRendererOutAndIn()
    {
        // hide fades the renderer's alpha and then disables the renderer; show enables it within
        // two frames and fades back up to an alpha of 1.
        m_materials.SetMaterial("Product", "Label", "hide");
        Frames(12);
        Assert.InRange(Part("Label").sharedMaterial.GetFloat("_AlphaValue"), 0.3f, 0.7f);
        Frames(16);
        Assert.False(Part("Label").enabled);
        m_materials.SetMaterial("Product", "Label", "show");
        Frames(2);
        Assert.True(Part("Label").enabled);
        Frames(26);
        Assert.Equal(1f, Part("Label").sharedMaterial.GetFloat("_AlphaValue"));
    }

    [Fact]
    public void MoveTransitionSlidesTheNewMeshIn()
    {
        // The move blend slides the clone in from x 2 with no overlap; 13 frames in it sits
        // between 0.5 and 1.5, and 16 frames later the original is back at zero with Black.
        m_materials.SetMaterial("", "Cap", "Black", new URLQueryData("", "transition-type=move&transition-move-init-x=2&transition-move-init-y=0&transition-move-init-z=0&transition-move-overlap=0"));
        Frames(13);
        Assert.InRange(Copy("Cap").transform.localPosition.x, 0.5f, 1.5f);
        Frames(16);
        Assert.Equal(Vector3.zero, Part("Cap").transform.localPosition);
        Assert.Equal("Black", Part("Cap").sharedMaterial.name);

        // Move parameters that are not given keep their defaults: the new mesh comes from -0.1 on x.
        m_materials.SetMaterial("", "Body", "Black", new URLQueryData("", "transition-type=move"));
        Frames(3);
        Assert.InRange(Copy("Body").transform.localPosition.x, -0.1f, -0.01f);
    }

    [Fact]
    public void AlphaVideoTransitionRevealsThroughTheClip()
    {
        // With a 0.5 second duration the test expects the product's VideoPlayer to run at speed 2.
        m_materials.SetMaterial("", "Cap", "Gold", new URLQueryData("", "transition-type=alphavideo&transition-alphavideo-videoclip-name=WIPE&transition-duration=0.5"));
        Frames(3);
        var lPlayer = Find<VideoPlayer>("Product");
        Assert.Equal(2f, lPlayer.playbackSpeed);
        // The player's texture feeds the clone's _Alpha_texture_shader_morph while the clone's own
        // alpha stays 1, so the video decides what shows.
        Assert.Same(lPlayer.texture, Copy("Cap").sharedMaterial.GetTexture("_Alpha_texture_shader_morph"));
        Assert.Equal(1f, Copy("Cap").sharedMaterial.GetFloat("_AlphaValue"));
        // After the blend the VideoPlayer component is removed and the original's morph texture is
        // cleared.
        Frames(30);
        Assert.Null(GameObject.Find("Product").GetComponent<VideoPlayer>());
        Assert.Null(Part("Cap").sharedMaterial.GetTexture("_Alpha_texture_shader_morph"));
    }

    [Fact]
    public void ColorChangeSetsTheColorMaterial()
    {
        var lColors = new ColorChangeTrigger();
        EventManager.Instance.RegisterTrigger(lColors);
        // A color change puts a material named color on the part, with both _Color and _BaseColor
        // set to red.
        lColors.SetColor("", "Cap", Color.red);
        Frames(30);
        Assert.Equal("color", Part("Cap").sharedMaterial.name);
        Assert.Equal(Color.red, Part("Cap").sharedMaterial.color);
        Assert.Equal(Color.red, Part("Cap").sharedMaterial.GetColor("_BaseColor"));
    }

    [Fact]
    public void VideoTexturesArePreparedDuringTheBlendAndPlayAtItsEnd()
    {
        var lScreen = Find<VideoPlayer>("Videos/Screen");
        var lInit = new Texture2D(2, 2);
        // Three entries: an internal looping player on _DetailTex, an external player taken from
        // Videos/Screen, and an AVPro player given a file name.
        m_materials.SetMaterial("", "Body", "Gold", null, new List<VideoTextureInfo>
        {
            new VideoTextureInfo { Mode = VideoTextureInfo.VideoPlayerMode.eInternal, m_videoClip = Player.CreateVideoClip("Loop", 60, 30), m_targetMaterialProperty = "_DetailTex", m_loop = true, InitTexture = lInit },
            new VideoTextureInfo { Mode = VideoTextureInfo.VideoPlayerMode.eExternal, VideoPlayer = lScreen, InitTexture = lInit },
            new VideoTextureInfo { Mode = VideoTextureInfo.VideoPlayerMode.eInternalAvPro, m_videoUrl = "clip.mp4" },
        });
        Frames(3);
        var lInternal = Find<VideoPlayer>("Product/Body");
        // During the blend the internal player is prepared but not playing, and the clone shows
        // InitTexture on _DetailTex.
        Assert.True(lInternal.isPrepared);
        Assert.False(lInternal.isPlaying);
        Assert.Same(lInit, Copy("Body").sharedMaterial.GetTexture("_DetailTex"));
        // The AVPro file name is resolved under StreamingAssets, and ApplyToMesh targets the
        // original renderer.
        Assert.EndsWith("StreamingAssets/clip.mp4", Find<MediaPlayer>("Product/Body").m_VideoPath);
        Assert.Same(Part("Body"), Find<ApplyToMesh>("Product/Body").MeshRenderer);

        // Once the blend ends the internal player plays and its texture takes the place of
        // InitTexture on the original, and the external player renders to the original.
        Frames(30);
        Assert.True(lInternal.isPlaying);
        Assert.Same(Part("Body"), lScreen.targetMaterialRenderer);
        Assert.Same(lInternal.texture, Part("Body").sharedMaterial.GetTexture("_DetailTex"));

        // A video list also works with show: the Cap's internal player plays once that blend ends.
        m_materials.SetMaterial("", "Cap", "show", null, new List<VideoTextureInfo>
        {
            new VideoTextureInfo { Mode = VideoTextureInfo.VideoPlayerMode.eInternal, m_videoClip = Player.CreateVideoClip("Loop", 60, 30), m_targetMaterialProperty = "_DetailTex" },
        });
        Frames(30);
        Assert.True(Find<VideoPlayer>("Product/Cap").isPlaying);
    }

    [Fact]
    public void KeyPPausesAndResumesEveryPlayingVideo()
    {
        var lScreen = Find<VideoPlayer>("Videos/Screen");
        Assert.True(lScreen.isPlaying);
        // The first p pauses every playing video, so the frame number stays put for ten frames;
        // the second p resumes it and the frame advances.
        Type("p");
        long lFrame = lScreen.frame;
        Frames(10);
        Assert.False(lScreen.isPlaying);
        Assert.Equal(lFrame, lScreen.frame);
        Type("p");
        Frames(10);
        Assert.True(lScreen.frame > lFrame);
    }
}
