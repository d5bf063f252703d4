/*
 * At Start, creates m_wrapFolder and writes one Wavefront OBJ text file per direct child, named
 * after that child. Each file merges every MeshFilter mesh found under the child. For each mesh it
 * writes local-space vertices, UVs and normals, then a group line named after the mesh, then its
 * triangles. A running offset shifts face indices so they point into the file's combined vertex
 * list.
 */
using UnityEngine;
using System.IO;
using System.Text;
using System.Globalization;

public class WrapFileBuilder : MonoBehaviour
{
	public string	m_wrapFolder;

	// Use this for initialization
	void Start ()
	{
		Directory.CreateDirectory(m_wrapFolder);
		// Only direct children get files; deeper meshes go into the file of their top-level child.
		for (int i = 0; i < transform.childCount; ++i)
		{
			GameObject lContent = transform.GetChild(i).gameObject;

			CreateWrapFile(lContent);
		}
	}

	private void CreateWrapFile(GameObject _gameObject)
	{
		var lContentBuilder = new StringBuilder();
		lContentBuilder.AppendFormat("# Wrap file for {0}", _gameObject.name);
		lContentBuilder.AppendLine();
		lContentBuilder.Append("#quarerix");
		lContentBuilder.AppendLine();
		
		Debug.LogFormat("{0}", _gameObject.name);
		int vertexOffset = 0;
		foreach (var mesh in _gameObject.GetComponentsInChildren<MeshFilter>())
		{
			Debug.LogFormat("{0}: {1}", mesh.sharedMesh.name, mesh.sharedMesh.vertexCount);

			lContentBuilder.Append("g default");
			lContentBuilder.AppendLine();

			// Vertices
			for (int i = 0; i < mesh.sharedMesh.vertexCount; ++i)
			{
				var vertex = mesh.sharedMesh.vertices[i];
				// InvariantCulture keeps the decimal point as '.', so 1.5 is never written as
				// "1,5" under other locales.
				lContentBuilder.AppendFormat(CultureInfo.InvariantCulture, "v {0} {1} {2}", vertex.x, vertex.y, vertex.z);
				lContentBuilder.AppendLine();
			}

			// UVs
			for (int i = 0; i < mesh.sharedMesh.vertexCount; ++i)
			{
				var uv = mesh.sharedMesh.uv[i];
				lContentBuilder.AppendFormat(CultureInfo.InvariantCulture, "vt {0} {1}", uv.x, uv.y);
				lContentBuilder.AppendLine();
			}

			// Normals
			for (int i = 0; i < mesh.sharedMesh.vertexCount; ++i)
			{
				var normal = mesh.sharedMesh.normals[i];
				lContentBuilder.AppendFormat(CultureInfo.InvariantCulture, "vn {0} {1} {2}", normal.x, normal.y, normal.z);
				lContentBuilder.AppendLine();
			}			
			
			lContentBuilder.AppendFormat("g {0}", mesh.sharedMesh.name);
			lContentBuilder.AppendLine();

			// Triangles
			for (int i = 0, count = mesh.sharedMesh.triangles.Length; i < count; i += 3)
			{
				var triangle_1 = mesh.sharedMesh.triangles[i];
				var triangle_2 = mesh.sharedMesh.triangles[i + 1];
				var triangle_3 = mesh.sharedMesh.triangles[i + 2];
				// The offset maps indices into the whole file's vertex list: if the first mesh had
				// 24 vertices, the second mesh's triangle 0,1,2 is written as 24,25,26.
				lContentBuilder.AppendFormat(CultureInfo.InvariantCulture, "f {0}/0/0 {1}/0/0 {2}/0/0", triangle_1 + vertexOffset, triangle_2 + vertexOffset, triangle_3 + vertexOffset);
				lContentBuilder.AppendLine();
			}
			
			vertexOffset += mesh.sharedMesh.vertexCount;
		}

		// Overwrites any existing file, so children that share a name overwrite each other's
		// output.
		File.WriteAllText(Path.Combine(m_wrapFolder, _gameObject.name + ".obj"), lContentBuilder.ToString());
	}
}
