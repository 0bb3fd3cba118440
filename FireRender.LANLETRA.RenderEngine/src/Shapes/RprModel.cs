/*
 * Turns incoming mesh data and model edits into native shapes grouped by a string group id.
 * RprModel queues additions, group deletions and the latest ModelChanges set under Lock. Apply
 * later runs them in the order delete, add, then visibility, material and transform edits, and
 * always asks for a render restart. RprShapeGroup holds one group's shapes keyed by shape Id.
 * RprShape wraps one native mesh built from tri-strip or triangle-list data, and tracks whether it
 * is attached to the scene and which material is pending or applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Images;
using FireRender.LANLETRA.RenderEngine.Materials;
using FireRender.LANLETRA.RenderEngine.Settings;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using FireRender.Types.Patterns;

namespace FireRender.LANLETRA.RenderEngine.Shapes
{
	public class RprModel : RprSystem, IEventHandler<DeleteShapeGroup>, IEventHandler<ModelChanges>
	{
		private readonly Dictionary<string, RprShapeGroup> _shapeGroups;
		private readonly Queue<MeshData> _addMeshes;
		private readonly List<DeleteShapeGroup> _deleteShapeGroups;
		/// <summary>
		/// Only the most recent modified change set is kept; one stored before Apply runs is
		/// replaced, not merged.
		/// </summary>
		private ModelChanges _changes;

		public RprModel(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
		{
			_shapeGroups = new Dictionary<string, RprShapeGroup>();
			_addMeshes = new Queue<MeshData>();
			_deleteShapeGroups = new List<DeleteShapeGroup>();
		}

		public override void Dispose()
		{
			base.Dispose();
			foreach (var shapeGroup in _shapeGroups.Values)
				shapeGroup.Dispose();
		}

		public void AddMeshData(MeshData data)
		{
			lock (Lock)
			{
				_addMeshes.Enqueue(data);
				Changed();
			}
		}

		#region Events

		public void Handle(DeleteShapeGroup message)
		{
			lock (Lock)
			{
				_deleteShapeGroups.Add(message);
				Changed();
			}
		}

		public void Handle(ModelChanges message)
		{
			// Unmodified change sets are dropped without scheduling an Apply.
			if (!message.Modified)
				return;

			lock (Lock)
			{
				_changes = message;
				Changed();
			}
		}

		#endregion

		#region Base overrides

		protected override RefreshFlags Apply()
		{
			// Because deletion runs before addition, a group that is deleted and re-sent in one
			// pass ends up holding the new meshes.
			DeleteShapeGroups();
			AddMeshes();
			ApplyChanges();
			return RefreshFlags.RestartRender;
		}

		#endregion

		#region Private methods

		private void DeleteShapeGroups()
		{
			lock (Lock)
			{
				foreach (var deleteShapeGroup in _deleteShapeGroups)
				{
					var groupId = deleteShapeGroup.GroupId;
					var shapeGroup = GetShapeGroup(groupId);
					// Dispose empties the group, but its entry stays in _shapeGroups, so later
					// meshes with the same GroupId are added to that same group again. An unknown
					// id is skipped.
					shapeGroup?.Dispose();
				}
				_deleteShapeGroups.Clear();
			}
		}

		private void AddMeshes()
		{
			// The lock covers only the dequeue; building and attaching the native shape runs
			// without holding it.
			while (_addMeshes.Count > 0)
			{
				MeshData data;
				lock (Lock)
				{
					data = _addMeshes.Dequeue();
				}
				AddMeshShape(data);
			}
		}

		private void AddMeshShape(MeshData data)
		{
			var materialSystem = Renderer.Systems.Materials.MaterialSystem;
			var images = Renderer.Systems.Images;
			// Creates the group the first time its GroupId is seen.
			var shapeGroup = GetShapeGroup(data.GroupId, true);
			var shape = new RprShape(Context, images, materialSystem, data);
			shapeGroup.Add(shape);
		}

		private RprShapeGroup GetShapeGroup(string id, bool create = false)
		{
			// Without create, a missing id yields null.
			if (!_shapeGroups.TryGetValue(id, out var shapeGroup) && create)
			{
				shapeGroup = new RprShapeGroup();
				_shapeGroups.Add(id, shapeGroup);
			}
			return shapeGroup;
		}

		#region Improved interactive performance

		private void ApplyChanges()
		{
			if (_changes == null)
				return;

			lock (Lock)
			{
				// Within one change set, visibility is applied first, then material, then
				// transform.
				_changes.VisibilityChanges.ForEach(c => ApplyChange(c));
				_changes.MaterialChanges.ForEach(c => ApplyChange(c));
				_changes.TransformChanges.ForEach(c => ApplyChange(c));

				// Cleared under the lock, so a change set stored meanwhile waits for the next pass.
				_changes = null;
			}
		}

		private void ApplyChange(VisibilityChange change)
		{
			if (!_shapeGroups.TryGetValue(change.GroupId, out var group))
				return;

			group.SetVisible(change.Visible);
		}

		private void ApplyChange(MaterialChange change)
		{
			if (!_shapeGroups.TryGetValue(change.GroupId, out var group))
				return;

			// The change's FaceId is used as the shape Id within the group.
			group.SetMaterial(change.FaceId, change.Data);
		}

		private void ApplyChange(TransformChange change)
		{
			if (!_shapeGroups.TryGetValue(change.GroupId, out var group))
				return;

			group.SetTransform(change.Transform);

			// After moving the group, the material worker updates decal transforms for the same
			// group id.
			Materials.MaterialWorker.UpdateDecalTransforms(change.GroupId);
		}

		#endregion

		#endregion
	}

	/// <summary>
	/// Owns one native mesh handle plus its scene attachment and material state. If the constructor
	/// creates no mesh, Ptr stays zero and all further setup is skipped.
	/// </summary>
	public class RprShape : RprObject
	{
		public int Id { get; }
		public string GroupId { get; }
		public uint ObjectGroupId { get; }

		public string Name { get; private set; }
		public Matrix Transform { get; private set; }

		private RprContext _context;
		private RprMaterialSystem _materialSystem;
		private RprImages _images;

		private MaterialData? _materialData;

		/// <summary>
		/// _pendingMaterial is the latest material requested and _material is the one actually set
		/// on the native shape. They differ while the shape is detached, and AttachToScene then
		/// applies the pending one.
		/// </summary>
		private IntPtr _pendingMaterial;

		private IntPtr _material;
		private bool _attachedToScene;

		/// <summary>
		/// Node handles go into the engine-wide list held by the Engine singleton, not into a
		/// per-shape list.
		/// </summary>
		protected IList<IntPtr> Shaders => Singleton<Engine>.Instance.Shaders;

		protected FireRender.LANLETRA.RenderEngine.XMLParser.XmlInfo XmlData => Singleton<Engine>.Instance.XmlData;

		public RprShape(RprContext context, RprImages images, RprMaterialSystem materialSystem, MeshData data)
		{
			Id = data.Id;
			GroupId = data.GroupId;
			Transform = Matrix.Identity;
			ObjectGroupId = data.RprId;
			_context = context;
			_materialSystem = materialSystem;
			_images = images;

			// Tri-strip info, when present, takes precedence over the flat vertex arrays.
			if (data.TriStripInfo != null)
				FromTriStrip(context, data);
			else
				FromTriList(context, data);

			Initialize(data);
		}

		public override void Dispose()
		{
			DetachFromScene();
			base.Dispose();
		}

		public void SetVisible(bool visible)
		{
			if (visible)
				AttachToScene();
			else
				DetachFromScene();
		}

		public void SetTransform(Matrix transform)
		{
			// A null matrix leaves the current transform untouched.
			if (transform == null)
				return;

			Transform = transform;
			Rpr.ShapeSetTransform(Ptr, true, transform);
		}

		public void SetMaterial(MaterialData? data)
		{
			if (!data.HasValue)
				return;

			_materialData = data;

			var worker = new MaterialWorker(_context.Ptr, this, _materialSystem.Ptr, _images, data.Value, Shaders, XmlData,
				GroupId);
			worker.Init();
		}

		public bool SetMaterial(IntPtr materialPtr)
		{
			// Returns false for a zero handle or a repeat of the pending one. Otherwise the
			// request is recorded and, if the shape is attached, applied at once.
			if (materialPtr == IntPtr.Zero || materialPtr == _pendingMaterial)
				return false;
			_pendingMaterial = materialPtr;
			UpdateMaterial();
			return true;
		}

		public void ReturnObjectGroupId(Queue<uint> pool)
		{
			pool.Enqueue(ObjectGroupId);
		}

		#region Private methods

		private void FromTriStrip(RprContext context, MeshData data)
		{
			var tri = data.TriStripInfo;
			var buffer = tri.RegenerateAllBuffers();
			var numVertices = tri.numVertices;

			// Prepare vertices
			var normals = tri.normals?.Floats;
			var uvs = tri.texcoords?.Floats;
			var vertices = tri.vertices?.Floats;

			if (vertices == null)
				return;

			float[] dummyUvs = null;
			if (uvs == null)
				uvs = dummyUvs = new[] { 0.0f };

			var triCount = (int) tri.trianglesInIndexBuffer;
			// Every face is a triangle; for example, triCount 4 gives {3, 3, 3, 3}.
			var numFaceVertices = Enumerable.Repeat(3, triCount).ToArray();

			// All three streams start at the first strip's vertex offset; a mesh without normals
			// passes null for them, as for UVs.
			var srcVertex = tri.vertexStripVertexDataOffsets[0];

			unsafe
			{
				fixed (float* vertPtr = &vertices[srcVertex], normalPtr = normals,
					uvPtr = &uvs[0])
				{
					// Strides are in bytes: 12 for three-float positions and normals, 8 for
					// two-float UVs and 4 for int indices. The same regenerated index buffer
					// serves every stream that is present.
					Rpr.ContextCreateMesh(context.Ptr,
						vertPtr, numVertices, 12,
						normals == null ? null : &normalPtr[srcVertex], numVertices, 12,
						uvs == dummyUvs ? null : &uvPtr[srcVertex], numVertices, 8,
						buffer.BaseIntArray, 4, normals == null ? null : buffer.BaseIntArray, 4,
						uvs == dummyUvs ? null : buffer.BaseIntArray, 4, numFaceVertices, triCount,
						out _ptr);

					Name = data.Name;
					Rpr.ObjectSetName(_ptr, data.Name);
				}
			}
		}

		private void FromTriList(RprContext context, MeshData data)
		{
			var vertices = data.Vertices;

			if (vertices == null)
				return;

			// The list is flat and non-indexed: 27 floats give 9 vertices and 3 triangles, and
			// indices 0..8 serve positions, normals and UVs alike.
			var vertexCount = (long) vertices.Length / 3;
			var triCount = vertexCount / 3;
			var normals = data.Normals;
			var uv = data.UV;
			var vertexIndices = Enumerable.Range(0, (int) vertexCount).ToArray();
			var numFaceVertices = Enumerable.Repeat(3, (int) triCount).ToArray();

			unsafe
			{
				fixed (float* verticesPtr = &vertices[0], normalsPtr = normals, uvPtr = uv)
				{
					// Two-float UVs, stride 8; a mesh without them, or without normals, pins null.
					Rpr.ContextCreateMesh(context.Ptr,
						verticesPtr, vertexCount, 12,
						normalsPtr, vertexCount, 12,
						uvPtr, vertexCount, 8,
						vertexIndices, 4, vertexIndices, 4,
						vertexIndices, 4,
						numFaceVertices, triCount,
						out _ptr);

					Name = data.Name;
					Rpr.ObjectSetName(_ptr, data.Name);
				}
			}
		}

		private void Initialize(MeshData data)
		{
			// No native mesh was created, for example when the vertex data is null, so transform,
			// material and scene attachment are skipped.
			if (Ptr == IntPtr.Zero)
				return;

			SetTransform(data.Transform);
			SetMaterial(data.Material);

			// An ObjectGroupId of zero leaves the native object group id unset.
			if (ObjectGroupId > 0)
				Rpr.ShapeSetObjectGroupID(Ptr, ObjectGroupId);

			// Attaching also applies any material already pending.
			AttachToScene();

			// Applies to shapes whose material emission is above 0.00001 and whose group id or
			// name contains "area_light". Their visibility is turned off, then re-enabled for
			// primary rays only, and they cast no shadow.
			if (data.Material.HasValue && data.Material.Value.Emission > 0.00001f && (data.GroupId != null && data.GroupId.Contains("area_light") || data.Name != null && data.Name.Contains("area_light")))
			{
				Rpr.ShapeSetVisibility(Ptr, false);
				Rpr.ShapeSetVisibilityPrimaryOnly(Ptr, true);
				Rpr.ShapeSetShadow(Ptr, false);
			}
		}

		private void AttachToScene()
		{
			if (_attachedToScene)
				return;

			_context.Scene.AttachShape(this);
			_attachedToScene = true;

			UpdateMaterial();
		}

		private void DetachFromScene()
		{
			if (!_attachedToScene)
				return;

			_context.Scene.DetachShape(this);
			_attachedToScene = false;
		}

		private void UpdateMaterial()
		{
			// Skips while detached, when nothing is pending, or when the pending material is
			// already set.
			if (!_attachedToScene || _pendingMaterial == IntPtr.Zero || _pendingMaterial == _material)
				return;

			_material = _pendingMaterial;
			Rpr.ShapeSetMaterial(Ptr, _material);
		}

		#endregion
	}

	/// <summary>
	/// Holds one group's shapes keyed by shape Id, and passes group-wide visibility and transform
	/// calls on to each of them.
	/// </summary>
	public class RprShapeGroup : IDisposable
	{
		private Dictionary<int, RprShape> _shapes;

		public RprShapeGroup()
		{
			_shapes = new Dictionary<int, RprShape>();
		}

		public void Dispose()
		{
			foreach (var shape in _shapes.Values)
				shape.Dispose();
			_shapes.Clear();
		}

		public void Add(RprShape shape)
		{
			// A shape with the same Id is disposed, which detaches it from the scene, before the
			// new one takes its key.
			var existingShape = GetShape(shape.Id);
			existingShape?.Dispose();

			_shapes[shape.Id] = shape;
		}

		public void SetVisible(bool visible)
		{
			foreach (var shape in _shapes.Values)
				shape.SetVisible(visible);
		}

		public void SetMaterial(int shapeId, MaterialData data)
		{
			var shape = GetShape(shapeId);
			if (shape == null)
				return;

			shape.SetMaterial(data);
		}

		public void SetTransform(Matrix transform)
		{
			// Every shape gets the same matrix, which replaces its own transform.
			foreach (var shape in _shapes.Values)
				shape.SetTransform(transform);
		}

		public void ReturnObjectGroupIds(Queue<uint> pool)
		{
			// Each shape's ObjectGroupId is put back into the caller's pool.
			foreach (var shape in _shapes.Values)
				shape.ReturnObjectGroupId(pool);
		}

		#region Private methods

		private RprShape GetShape(int id)
		{
			_shapes.TryGetValue(id, out var shape);
			return shape;
		}

		#endregion
	}
}
