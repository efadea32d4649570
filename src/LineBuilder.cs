using System.Collections.Generic;
using UnityEngine;

public static class LineBuilder
{
	/// <summary>
	/// Each segment gets 6 vertex slots and 12 triangle slots: 4 vertices for a quad, one joint
	/// vertex toward the next segment and one toward the previous. The list needs at least 2
	/// points, because a list of 1 gives zero-length arrays and an empty list gives negative sizes.
	/// </summary>
	public static Mesh BuildLine(List<Vector3> positions, float width)
	{
		// Create Vector arrays as large as needed
		
		Mesh mesh = new Mesh();
		Vector3[] newVertices = new Vector3[(positions.Count - 1) * 6];
		Vector2[] newUV = new Vector2[(positions.Count - 1) * 6];
		int[] newTriangles = new int[(positions.Count - 1) * 12];
		
		//the direction of the line used for angles.
		Vector3? lastDirection = null;
		
		//remember length and height for next piece of line
		float totalLength = 0;
		float lastHeight = 0;
		
		for (int i = 0; i < positions.Count - 1; i ++)
		{
			float length = (positions[i + 1] - positions[i]).magnitude;
			totalLength += length;
			
			//General direction of the line
			Vector3 forward = (positions[i + 1] - positions[i]).normalized * width / 2;
			
			//Direction of the corners of the line
			Vector3 widthDirection = new Vector3((positions[i + 1] - positions[i]).x, 0, (positions[i + 1] - positions[i]).z).normalized * width / 2;
			// Turns the line's horizontal direction by 90 degrees around the y axis so that the quad's
			// width lies sideways in the ground plane.
			Quaternion rotateAround90 = Quaternion.Euler(0, 90, 0);
			Vector3 nextVertex1 = positions[i] + rotateAround90 * widthDirection + forward;
			Vector3 nextVertex2 = positions[i] - rotateAround90 * widthDirection + forward;
			Vector3 nextVertex3 = positions[i] + (positions[i + 1] - positions[i]) + rotateAround90 * widthDirection - forward;
			Vector3 nextVertex4 = positions[i] + (positions[i + 1] - positions[i]) - rotateAround90 * widthDirection - forward;
			
			//Add the four vertices of the line
			newVertices[i * 6] = nextVertex1;
			newVertices[i * 6 + 1] = nextVertex2;
			newVertices[i * 6 + 2] = nextVertex4;
			newVertices[i * 6 + 3] = nextVertex3;
			
			newUV[i * 6] = new Vector2(1, lastHeight);
			newUV[i * 6 + 1] = new Vector2(0, lastHeight);
			// The V coordinate runs along the line's length, measured from the start of the line,
			// so the texture continues across segments.
			newUV[i * 6 + 2] = new Vector2(0, ((float)totalLength) - width);
			newUV[i * 6 + 3] = new Vector2(1, ((float)totalLength) - width);
			
			//Triangle add/rearange
			newTriangles[i * 12] = i * 6;
			newTriangles[i * 12 + 1] = i * 6 + 1;
			newTriangles[i * 12 + 2] = i * 6 + 2;
			
			newTriangles[i * 12 + 3] = i * 6;
			newTriangles[i * 12 + 4] = i * 6 + 2;
			newTriangles[i * 12 + 5] = i * 6 + 3;
			
			if (i < positions.Count - 2)
			{
				//Direction of the next part of the line
				Vector3 direction = (positions[i + 2] - positions[i + 1]);
				
				//The angle between this and the next part of the line
				float angle = GetSignedAngle(forward, direction);
				
				//get the nex vertex
				Vector3 nextVertex;
				Vector2 uv;
				
				// An exact 90 degree turn puts the joint vertex on the other side of the quad; any
				// other angle, including -90, uses the nextVertex3 side.
				if (angle == 90)
				{
					nextVertex = nextVertex4 + forward.normalized * width; ;
					uv = new Vector2(0, (float)totalLength);
				}
				else
				{
					nextVertex = nextVertex3 + forward.normalized * width;
					uv = new Vector2(1, (float)totalLength);
				}
				
				newVertices[i * 6 + 4] = nextVertex;
				newUV[i * 6 + 4] = uv;
				
				newTriangles[i * 12 + 6] = i * 6 + 2;
				newTriangles[i * 12 + 7] = i * 6 + 4;
				newTriangles[i * 12 + 8] = i * 6 + 3;
			}
			
			if (lastDirection != null)
			{
				//The angle between this and the last piece of line
				float angle2 = GetSignedAngle(lastDirection.Value, forward);
				
				//get the nex vertex
				Vector3 nextVertex;
				Vector2 uv;
				
				if (angle2 == 90)
				{
					nextVertex = nextVertex2 - forward.normalized * width; ;
					uv = new Vector2(0, lastHeight - width);
				}
				else
				{
					nextVertex = nextVertex1 - forward.normalized * width;
					uv = new Vector2(1, lastHeight - width);
				}

				// Index i*6-1 is the sixth slot of the previous segment, so the joint toward the
				// previous segment is stored there.
				newVertices[i * 6 - 1] = nextVertex;
				newUV[i * 6 - 1] = uv;
				
				newTriangles[i * 12 - 1] = i * 6;
				newTriangles[i * 12 - 2] = i * 6 + 1;
				newTriangles[i * 12 - 3] = i * 6 - 1;
			}
			
			lastDirection = forward;
			lastHeight = ((float)totalLength);
		}
		
		mesh.vertices = newVertices;
		mesh.uv = newUV;
		mesh.triangles = newTriangles;
		
		return mesh;
	}
	
	/// <summary>
	/// Returns the angle from v1 to v2, positive when v2 lies on the side of Cross(up, v1).
	/// </summary>
	private static float GetSignedAngle (Vector3 v1, Vector3 v2)
	{
		Vector3 perp = Vector3.Cross(Vector3.up, v1);
		float angle = Vector3.Angle(v2, v1);
		float sign = Mathf.Sign(Vector3.Dot(v2, perp));
		
		float signed_angle = sign * angle;
		return signed_angle;
	}
}
