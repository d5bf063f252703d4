/*
 * Receives image payloads over a raw TCP socket and shows each one as the "_Branding_texture" of
 * one of several meshes, optionally for a limited time. A background thread accepts one connection
 * at a time and reads until the sender closes. It hands the bytes to the main thread through
 * m_textureData, guarded by m_lock. Update parses a short text header, decodes the remaining bytes
 * into a Texture2D, swaps it onto the chosen mesh and destroys the texture it replaces. Per-mesh
 * countdowns, also run in Update, clear a mesh's texture once its duration runs out.
 */
using UnityEngine;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;

public class HttpBrandingTextureCreator : MonoBehaviour
{
    /// <summary>
    /// Guards m_textureData, the hand-off between the listener thread that fills it and Update that
    /// consumes it.
    /// </summary>
    object m_lock = new object();
    MemoryStream m_textureData;

    public int m_port = 6969;
    public GameObject[] m_textureBrandingParts;

    /// <summary>
    /// Seconds left per mesh index; a value at or above zero is still counting down, and a negative
    /// value means already cleared and is ignored until a new duration re-arms it.
    /// </summary>
    Dictionary<int, float> m_brandingTextureDisplayRemainingTimeSecondsByMeshId = new Dictionary<int, float>();

    TcpListener m_server;

    void Start()
    {
        // Mesh 0 starts at zero seconds, so the first Update drives it negative and clears
        // whatever branding texture mesh 0 had at startup.
        m_brandingTextureDisplayRemainingTimeSecondsByMeshId[0] = 0;
        m_server = new TcpListener(IPAddress.Any, m_port);

        // Accepting and reading block, so they run on this thread and never stall frame updates.
        System.Threading.Thread lThread = new System.Threading.Thread(ListenerThreadStart);
        lThread.Start();
    }

    void ListenerThreadStart()
    {
        TcpListener server = m_server;
        try
        {
            server.Start();
            int count = 0;

            // Re-checked after every connection or failure; once OnDestroy nulls the field the
            // loop exits and finally stops the listener.
            while (m_server != null)
            {
                try
                {
                    Debug.Log("[TexCreator] Waiting for a connection... ");

                    TcpClient client = server.AcceptTcpClient();
                    count++;
                    Debug.Log(string.Format("Connection #{0}", count));

                    // Get a stream object for reading and writing
                    using (NetworkStream stream = client.GetStream())
                    {
                        Debug.Log("Got stream from client.");
                        byte[] bytes = new byte[1024];
                        MemoryStream lTextureData = new MemoryStream();
                        Debug.Log("Created memory stream.");

                        // Read returns 0 only when the client shuts down its sending side, so a
                        // sender must close or half-close after the payload or the loop keeps
                        // waiting.
                        int lCount;
                        // Loop to receive all the data sent by the client.
                        while ((lCount = stream.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            lTextureData.Write(bytes, 0, lCount);
                        }

                        Debug.Log(string.Format("Read Data: {0} bytes", lTextureData.Length));
                        lock (m_lock)
                        {
                            // A payload Update has not consumed yet is dropped, so only the latest
                            // one received before a frame is shown.
                            if (m_textureData != null)
                            {
                                Debug.LogWarning("TextureData Must be NULL");
                                m_textureData.Dispose();
                            }
                            m_textureData = lTextureData;
                        }
                    }
                    client.Close();
                }
                catch (Exception e)
                {
                    Debug.Log(string.Format("Exception: {0}", e.Message));
                }
            }
        }
        catch (SocketException e)
        {
            Debug.Log(string.Format("SocketException: {0}", e.Message));
        }
        catch (Exception e)
        {
            Debug.Log(string.Format("Exception: {0}", e.Message));
        }
        finally
        {
            Debug.Log("Server stopped.");
            server.Stop();
        }
    }

    void Update()
    {
        // ToList takes a snapshot of the keys so the dictionary can be written inside the loop.
        foreach (int lMeshId in m_brandingTextureDisplayRemainingTimeSecondsByMeshId.Keys.ToList())
        {

            if (m_brandingTextureDisplayRemainingTimeSecondsByMeshId[lMeshId] >= 0)
            {
                m_brandingTextureDisplayRemainingTimeSecondsByMeshId[lMeshId] -= Time.deltaTime;
                // The clear happens once, on the frame the countdown drops below zero; e.g.
                // duration 2 at 60 frames per second lasts about 120 frames.
                if (m_brandingTextureDisplayRemainingTimeSecondsByMeshId[lMeshId] < 0)
                {
                    Debug.LogFormat("Mesh: {0} - DISABLE", lMeshId);
                    // An id outside the array or pointing at an empty slot only logs; its
                    // countdown still goes negative and then stays idle.
                    if (m_textureBrandingParts != null && lMeshId >= 0 && lMeshId < m_textureBrandingParts.Length && m_textureBrandingParts[lMeshId] != null)
                    {
                        MeshRenderer lMeshRenderer = m_textureBrandingParts[lMeshId].GetComponent<MeshRenderer>();
                        var lOldTexture = lMeshRenderer.material.GetTexture("_Branding_texture");
                        lMeshRenderer.material.SetTexture("_Branding_texture", null);
                        Destroy(lOldTexture);
                    }

                }
            }
        }

        lock (m_lock)
        {
            // The whole parse and decode run under the lock, so the listener thread waits here if
            // another payload arrives meanwhile.
            if (m_textureData != null && m_textureData.Length > 0)
            {
                m_textureData.Seek(0, SeekOrigin.Begin);
                Dictionary<string, string> lParametersByName = new Dictionary<string, string>();
                string lParameterString = string.Empty;
                int lCharacter;
                // Counts bytes consumed and ends as the offset of the first image byte. For
                // "meshid:2;duration:5.5;End:SP;", which is 29 bytes, the image is read from
                // offset 29.
                int lCharIndex = 0;
                // parse meshid:<int>;duration:<float>;End:SP;<PNG contents>
                while (lCharIndex < 256)
                {
                    lCharacter = m_textureData.ReadByte();
                    if (lCharacter == ';')
                    {
                        // Each field splits at ':'; a field with no colon or several colons is
                        // stored under its whole text with an empty value, and a repeated name
                        // keeps its last value.
                        string[] lSplit = lParameterString.Split(new string[] { ":" }, StringSplitOptions.None);
                        if (lSplit.Length == 2)
                        {
                            lParametersByName[lSplit[0]] = lSplit[1];
                        }
                        else
                        {
                            lParametersByName[lParameterString] = string.Empty;
                        }

                        // Checked after storing, so End:SP also shows in the parameter log; the
                        // extra increment counts this ';' because the break skips the one below.
                        if (lParameterString == "End:SP")
                        {
                            lCharIndex++;
                            break;
                        }
                        else
                        {
                            lParameterString = string.Empty;
                        }
                    }
                    else
                        lParameterString += (char)lCharacter;
                    // With no End:SP field in the first 256 bytes the loop stops at 256, and
                    // everything after that offset is treated as the image.
                    lCharIndex++;
                }

                foreach (string lParameter in lParametersByName.Keys)
                {
                    Debug.Log(string.Format("> {0}: {1}", lParameter, lParametersByName[lParameter]));
                }

                string lMeshidString;
                int lMeshIdDecoded = int.MinValue;
                // A payload with no meshid, or a non-integer one, is discarded whole without
                // touching any mesh.
                if (lParametersByName.TryGetValue("meshid", out lMeshidString) && int.TryParse(lMeshidString, out lMeshIdDecoded))
                {
                    string lDurationString;
                    float lDecodedDuration;
                    // The invariant culture makes '.' the decimal point, e.g. "5.5". With no valid
                    // duration the mesh keeps its existing countdown, and a mesh with no entry is
                    // never cleared automatically.
                    if (lParametersByName.TryGetValue("duration", out lDurationString) && float.TryParse(lDurationString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out lDecodedDuration))
                        m_brandingTextureDisplayRemainingTimeSecondsByMeshId[lMeshIdDecoded] = lDecodedDuration;

                    // Seek to the end returns the stream length, so a 10,029-byte payload with a
                    // 29-byte header gives 10,000 image bytes.
                    int byteCount = (int)(m_textureData.Seek(0, SeekOrigin.End) - lCharIndex);

                    byte[] textureBytes = new byte[byteCount];
                    Array.Copy(m_textureData.ToArray(), lCharIndex, textureBytes, 0, byteCount);
                    m_textureData.Dispose();
                    m_textureData = null;

                    // LoadImage resizes this texture to the decoded image, so the initial 1 by 1
                    // size does not limit it.
                    Texture2D lTexture = new Texture2D(1, 1);
                    lTexture.LoadImage(textureBytes);

                    if (lMeshIdDecoded >= 0 && m_textureBrandingParts.Length > lMeshIdDecoded && m_textureBrandingParts != null && m_textureBrandingParts[lMeshIdDecoded] != null)
                    {
                        MeshRenderer lMeshRenderer = m_textureBrandingParts[lMeshIdDecoded].GetComponent<MeshRenderer>();
                        var lOldTexture = lMeshRenderer.material.GetTexture("_Branding_texture");
                        // The new texture is set before the replaced one is destroyed, so textures
                        // from earlier payloads do not pile up in memory.
                        lMeshRenderer.material.SetTexture("_Branding_texture", lTexture);
                        Destroy(lOldTexture);
                    }
                }
                else
                {
                    m_textureData.Dispose();
                    m_textureData = null;
                }
            }
        }
    }

    void OnDestroy()
    {
        // Stopping the listener ends the accept it waits in, and with it the listener thread.
        TcpListener lServer = m_server;
        m_server = null;
        if (lServer != null)
        {
            lServer.Stop();
        }
    }
}
