/*
 * Tests the snapshot HTTP service, which loads a product scene, applies parts, camera and
 * post-processing settings from the query, renders an image and returns it. Each test fixes the
 * service port through the PVS_PORT variable before starting the scene, then sends requests while
 * frames keep running, because the request tasks only complete while the player steps. Further
 * tests call the parameter check and the snapshot taker directly. They check the order of the
 * validation codes, that a finished snapshot can be fetched only once, and that animated views are
 * written to a JSON file before the program asks to quit.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using QuareRix.Base.Scripts.Common;
using QuareRix.PVS;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

public class SnapshotTests : StandInTest
{
    /// <summary>
    /// URL-encoded parts configuration, reused by every request that needs a valid partsconfig.
    /// </summary>
    private const string k_parts = "%5B%7B%22part%22%3A%22cap%22%2C%22material%22%3A%22red%22%2C%22params%22%3A%5B%5D%7D%5D";
    private readonly string m_url;

    /// <summary>
    /// The port is put in the environment before any scene starts, since the service takes its port
    /// from PVS_PORT.
    /// </summary>
    public SnapshotTests()
    {
        int lPort = FreePort();
        Environment.SetEnvironmentVariable("PVS_PORT", lPort.ToString());
        m_url = "http://127.0.0.1:" + lPort;
    }

    public override void Dispose()
    {
        base.Dispose();
        // Clears the variable so later tests do not inherit this port.
        Environment.SetEnvironmentVariable("PVS_PORT", null);
    }

    /// <summary>
    /// Returns the status and raw bytes, because a snapshot body is image data, not text.
    /// </summary>
    private (HttpStatusCode, byte[]) Snap(string _query)
    {
        Task<HttpResponseMessage> lResponse = new HttpClient().GetAsync(m_url + "/snap?" + _query);
        // Frames are stepped while waiting, since the task does not complete while the player
        // stands still.
        Assert.True(Player.StepUntil(() => lResponse.IsCompleted), "no answer");
        return (lResponse.Result.StatusCode, lResponse.Result.Content.ReadAsByteArrayAsync().Result);
    }

    [Fact]
    public void GetConfigListsTheFeatures()
    {
        Player.Start("pvs");
        // The configuration answer is compared as exact text, spacing included.
        Assert.Equal((HttpStatusCode.OK, "{ \"availableFeatures\": [ \"transparentBackground\", \"solidBackgroundColor\" ] }"), Get(m_url + "/api/getConfig"));
    }

    [Fact]
    public void SnapLoadsTheProductAppliesPartsAndCameraAndAnswersAnImage()
    {
        Player.Start("pvs");
        // Single quotes keep the JSON readable in C#. They become double quotes before the whole
        // value is URL-escaped.
        string lCamera = Uri.EscapeDataString("{'fieldOfView':30,'Tx':1,'Ty':2,'Tz':-3,'Rx':0,'Ry':90,'Rz':0,'postprocessingProfile':{'isEnabled':false,'dof':{'focusDistance':1,'aperture':2,'useCameraFov':true,'focalLength':50,'kernelSize':'Large'}}}".Replace('\'', '"'));
        var (lStatus, lBody) = Snap("product=bottle&width=40&height=30&format=png&partsconfig=" + k_parts + "&cameraparams=" + lCamera);
        Assert.Equal(HttpStatusCode.OK, lStatus);
        var lImage = new Texture2D(1, 1);
        Assert.True(lImage.LoadImage(lBody));
        Assert.Equal((40, 30), (lImage.width, lImage.height));
        // The colours are compared as strings, so they only need to match at the precision
        // Color.ToString prints.
        Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 1f).ToString(), lImage.GetPixel(5, 5).ToString());

        Assert.Equal("cap red", Find<MeshRenderer>("Bottle/Cap").sharedMaterial.name);
        Assert.Equal("body default", Find<MeshRenderer>("Bottle/Body").sharedMaterial.name);
        var lRender = Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "RenderCamera");
        Assert.Equal(30f, lRender.fieldOfView);
        AssertNear(new Vector3(1, 2, -3), lRender.transform.position);
        Assert.Equal(DepthOfFieldModel.KernelSize.Large, lRender.GetComponent<PostProcessingBehaviour>().profile.depthOfField.settings.kernelSize);
        Assert.False(lRender.GetComponent<CameraTargetAim>().enabled);
        // The render target is 80x60, twice the 40x30 image that comes back.
        Assert.Equal((80, 60), (lRender.targetTexture.width, lRender.targetTexture.height));

        (lStatus, lBody) = Snap("product=bottle&width=10&height=10&format=jpg&quality=5&partsconfig=" + k_parts + "&solidBackgroundColor=FF000080");
        // JPEG data begins with the bytes FF D8, which shows the format parameter was applied.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, lBody.Take(2));
        (lStatus, lBody) = Snap("product=empty&width=10&height=10&format=jpg&partsconfig=" + k_parts);
        Assert.Equal(HttpStatusCode.InternalServerError, lStatus);
        Assert.Equal(new[] { "pvs", "empty product" }, Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i).name));
        Assert.Equal(HttpStatusCode.OK, Snap("product=bottle&width=10&height=10&format=png&partsconfig=" + k_parts).Item1);
        Assert.Equal(new[] { "pvs", "bottle product" }, Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i).name));
    }

    [Fact]
    public void BadRequestsAreAnsweredWithTheirStatus()
    {
        Player.Start("pvs");
        // An unknown product is refused with 403, a width that is not a number or broken parts
        // JSON with 400, an unsupported format with 422, and an unknown path with 400.
        Assert.Equal(HttpStatusCode.Forbidden, Snap("product=other&width=10&height=10&format=png&partsconfig=" + k_parts).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, Snap("product=bottle&width=ten&height=10&format=png&partsconfig=" + k_parts).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, Snap("product=bottle&width=10&height=10&format=png&partsconfig=%5B").Item1);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, Snap("product=bottle&width=10&height=10&format=gif&partsconfig=" + k_parts).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, Get(m_url + "/other").Item1);
    }

    [Fact]
    public void PauseRenderAnswersThenQuits()
    {
        Player.Start("pvs");
        Assert.Equal(HttpStatusCode.OK, Get(m_url + "/pauseRender").Item1);
        Assert.True(Player.QuitRequested);
    }

    /// <summary>
    /// Each case breaks one more rule than the checks before it, so the code returned shows which
    /// check runs first. The last case passes every check.
    /// </summary>
    [Theory]
    [InlineData("width=10&height=9000&format=png", SnapshotParameters.ValidationReturnCode.IncorrectParameter)]
    [InlineData("width=10&format=png", SnapshotParameters.ValidationReturnCode.MissingOrInvalidParameter)]
    [InlineData("width=10&height=10", SnapshotParameters.ValidationReturnCode.MissingParameter)]
    [InlineData("width=10&height=10&format=png&quality=101", SnapshotParameters.ValidationReturnCode.IncorrectParameter)]
    [InlineData("width=10&height=10&format=png", SnapshotParameters.ValidationReturnCode.MissingParameter)]
    [InlineData("width=10&height=10&format=png&cameraparams={'fieldOfView':180,'Tx':0,'Ty':0,'Tz':0,'Rx':0,'Ry':0,'Rz':0}", SnapshotParameters.ValidationReturnCode.IncorrectParameter)]
    [InlineData("width=10&height=10&format=png&cameraparams={'fieldOfView':60,'Ty':0,'Tz':0,'Rx':0,'Ry':0,'Rz':0}", SnapshotParameters.ValidationReturnCode.InvalidParameter)]
    [InlineData("width=10&height=10&format=png&cameraparams={'fieldOfView':60,'Tx':0,'Ty':0,'Tz':0,'Rx':0,'Ry':0,'Rz':0,'postprocessingProfile':{'dof':{'aperture':1}}}", SnapshotParameters.ValidationReturnCode.InvalidParameter)]
    [InlineData("width=10&height=10&format=png&cameraparams={'fieldOfView':60,'Tx':0,'Ty':0,'Tz':0,'Rx':0,'Ry':0,'Rz':0,'postprocessingProfile':{'ssr':{'isEnabled':true,'blendtype':'Other','reflectionquality':'High','maxdistance':1,'iterationcount':1,'stepsize':1,'widthmodifier':1,'reflectionblur':1,'reflectbackfaces':true,'reflectionmultiplier':1,'fadedistance':1,'fresnelfade':1,'fresnelfadepower':1,'intensity':1}}}", SnapshotParameters.ValidationReturnCode.InvalidParameter)]
    [InlineData("width=10&height=10&format=png&partsconfig=[{'part':'cap','material':'red'}]", SnapshotParameters.ValidationReturnCode.InvalidParameter)]
    [InlineData("width=10&height=10&format=png&partsconfig=[]&solidbackgroundcolorparams={'color':'FFFFFF','shadowDensity':2}", SnapshotParameters.ValidationReturnCode.IncorrectParameter)]
    [InlineData("width=10&height=10&format=png&partsconfig=[]&solidbackgroundcolorparams={'color':'FFFFFF','lerpAlphaPower':-1}", SnapshotParameters.ValidationReturnCode.IncorrectParameter)]
    [InlineData("width=10&height=10&format=png&partsconfig=[]&solidbackgroundcolorparams={'shadowDensity':1}", SnapshotParameters.ValidationReturnCode.InvalidParameter)]
    [InlineData("width=10&height=10&format=jpg&quality=0&partsconfig=[{'material':'red','params':[{'name':'_Color','type':'color','value':'FF0000'}]}]&transparentBackground=true", SnapshotParameters.ValidationReturnCode.OK)]
    public void ParametersAreCheckedInOrder(string _query, SnapshotParameters.ValidationReturnCode _expected)
    {
        // Rebuilds the query: each pair is split at '=', its single quotes become double quotes
        // and its value is URL-escaped, so "format=png" stays as it is and JSON values become
        // legal query text.
        string lQuery = string.Join("&", _query.Split('&').Select(p => p.Split('=')[0] + "=" + Uri.EscapeDataString(p.Split('=')[1].Replace('\'', '"'))));
        Assert.Equal(_expected, SnapshotParameters.ValidateRequestParameters(new URLQueryData("/snap", lQuery), out SnapshotParameters lParameters));
    }

    [Fact]
    public void EachSnapshotIsHandedOutOnce()
    {
        Player.Start("bottle product");
        Frames(1);
        var lSnapTaker = Find<SnapTaker>("SnapTaker");
        SnapshotParameters.ValidateRequestParameters(new URLQueryData("/snap", "width=4&height=4&format=png&partsconfig=" + k_parts), out SnapshotParameters lParameters);
        // The request id 7 is used later to fetch the result of this coroutine.
        IEnumerator lRoutine = lSnapTaker.GetSnapshotCoroutine(7, lParameters);
        lSnapTaker.StartCoroutine(lRoutine);
        Frames(6);
        // Six frames are enough for the snapshot to be ready. Fetching it removes it, so the
        // second fetch with the same id gets null.
        Assert.NotNull(lSnapTaker.GetScreenshotData(7));
        Assert.Null(lSnapTaker.GetScreenshotData(7));
    }

    [Fact]
    public void AnimatedViewsAreBakedOverTheClipThenTheProgramQuits()
    {
        Player.Start("views");
        Frames(1);
        Scenes.AfterFirstFrame();
        // 125 frames cover the clip and the quit request that follows it.
        Frames(125);
        Assert.True(Player.QuitRequested);
        var lViews = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText("ProjectSettings/PDMAnimatedViews_Turntable.json"));
        // 121 views fit one view every 3 degrees from 0 to 360, as index 30 with viewId 90 and Ry
        // 90 shows.
        Assert.Equal(121, lViews.Count);
        Assert.Equal(90, (int)lViews[30]["viewId"]);
        Assert.Equal(90f, (float)lViews[30]["Ry"], 3);
        Assert.Equal(-2f, (float)lViews[30]["Tx"], 3);
        Assert.Equal("Medium", (string)lViews[0]["postprocessingProfile"]["dof"]["kernelSize"]);

        // Where the program goes on after Quit, the next pass writes its own views only.
        Frames(125);
        // Still 121 entries after a second pass, so the file is rewritten rather than added to.
        Assert.Equal(121, Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText("ProjectSettings/PDMAnimatedViews_Turntable.json")).Count);
    }
}
