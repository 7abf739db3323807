/*
 * Keeps one PlacedToolMeshManager per tool ID and creates it from the prefab on the first request.
 * Callers try GetMeshManagerForToolId first, which returns null for an unknown ID, then
 * SetUpMeshManagerForTool, which instantiates, initialises and registers a manager. Once
 * registered, a manager is returned as it is, keeping the face and texture from its Init.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlacedToolMeshManagers : MonoBehaviour {

    public GameObject PlacedToolMeshManagerPrefab;

    private Dictionary<int, PlacedToolMeshManager> placedToolMeshManagerDict = new Dictionary<int, PlacedToolMeshManager>();

    /// <summary>
    /// Once Init has run for an ID, ToolID equals that ID, so the re-initialise branch is skipped
    /// and the stored manager is returned unchanged.
    /// </summary>
    public PlacedToolMeshManager GetMeshManagerForToolId(int toolId, Texture tex, CubeFace face) {
        PlacedToolMeshManager ptmm;
        if (!placedToolMeshManagerDict.TryGetValue(toolId, out ptmm)) {
            return null;
        }
        if (ptmm.ToolID != toolId && ptmm.CurrentTexture != tex) {
            ptmm.Init(toolId, tex, face);
            placedToolMeshManagerDict.Add(toolId, ptmm);
        }

        return ptmm;
    }

    public PlacedToolMeshManager SetUpMeshManagerForTool(int toolId, Texture tex, CubeFace face) {
        PlacedToolMeshManager ptmm = GetMeshManagerForToolId(toolId, tex, face);
        if (ptmm == null) {
            // A new manager from the prefab is not yet registered, so Init runs below.
            GameObject go = (GameObject)Instantiate(PlacedToolMeshManagerPrefab);
            ptmm = go.GetComponent<PlacedToolMeshManager>();
        }
        if (!placedToolMeshManagerDict.ContainsKey(toolId)) {
            ptmm.Init(toolId, tex, face);
            placedToolMeshManagerDict.Add(toolId, ptmm);
        }
        return ptmm;
    }
}
