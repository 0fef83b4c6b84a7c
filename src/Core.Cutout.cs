using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;
using UnityEngine;

namespace SyroNor;

public partial class Core
{
    // A spare layer the subject is moved to for the one frame of the cutout shot.
    const int CutoutLayer = 31;

    /// <summary>
    /// Dev request "cutout N": a size x size PNG of the person in the middle of the view, alone
    /// on a transparent background, in UserData/SyroNor/Cutouts.
    /// </summary>
    private IEnumerator CutoutRoutine(int size)
    {
        Camera main = Camera.main;
        ClubPerson who = main != null ? FlagTarget(main) : null;
        if (who == null || who.holder == null)
        {
            LoggerInstance.Warning("cutout: nobody in the middle of the view");
            yield break;
        }

        // Everything visible of the person: its bounds frame the shot.
        var renderers = new List<Renderer>();
        foreach (var r in who.holder.GetComponentsInChildren<Renderer>(false))
            if (r != null && r.enabled) renderers.Add(r);
        if (renderers.Count == 0) { LoggerInstance.Warning("cutout: " + who.sourceName + " has nothing to render"); yield break; }
        Bounds b = renderers[0].bounds;
        for (int i = 1; i < renderers.Count; i++) b.Encapsulate(renderers[i].bounds);

        // The camera faces the person from the front, far enough back for the whole body to fit
        // a 30° view with a 10% margin.
        const float fov = 30f;
        Vector3 front = who.holder.forward; front.y = 0f;
        if (front.sqrMagnitude < 1e-4f) front = Vector3.forward;
        front.Normalize();
        float half = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z)) * 1.1f;
        float dist = half / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) + b.extents.magnitude;

        var layers = new Dictionary<GameObject, int>();
        GameObject camGo = null;
        RenderTexture rt = null;
        Texture2D tex = null;
        try
        {
            foreach (var r in renderers) { layers[r.gameObject] = r.gameObject.layer; r.gameObject.layer = CutoutLayer; }

            camGo = new GameObject("SyroNorCutoutCamera");
            var cam = camGo.AddComponent<Camera>();
            rt = new RenderTexture(size, size, 24);
            rt.Create();
            cam.targetTexture = rt;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);   // alpha 0 where nothing is drawn
            cam.cullingMask = 1 << CutoutLayer;
            cam.fieldOfView = fov;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = dist + b.extents.magnitude * 2f + 1f;
            cam.transform.position = b.center + front * dist;
            cam.transform.rotation = Quaternion.LookRotation(-front);
            cam.enabled = true;
            // The camera renders this frame; its picture is read back on the next.
            yield return null;

            try
            {
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                cam.enabled = false;

                var png = ImageConversion.EncodeToPNG(tex);
                var bytes = new byte[png.Length];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = png[i];
                string dir = Path.Combine(MelonEnvironment.UserDataDirectory, UiName, "Cutouts");
                Directory.CreateDirectory(dir);
                string name = (who.sourceName ?? "person").Replace(' ', '_');
                string file = Path.Combine(dir, "cutout_" + name + "_" + size + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                File.WriteAllBytes(file, bytes);
                LoggerInstance.Msg("CUTOUT: " + who.sourceName + " (" + who.role + ") " + size + "x" + size + " -> " + file);
            }
            catch (Exception e) { LoggerInstance.Warning("cutout failed: " + e.Message); }
        }
        finally
        {
            // The person goes back to its own layers whatever happened.
            foreach (var kv in layers) if (kv.Key != null) kv.Key.layer = kv.Value;
            if (camGo != null) UnityEngine.Object.Destroy(camGo);
            if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            if (tex != null) UnityEngine.Object.Destroy(tex);
        }
    }
}
