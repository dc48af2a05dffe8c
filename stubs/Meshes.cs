// Stand-in for the host application's 3D model (LanlaZa.Geometry3D.DataStructures.Meshes): the
// attached-object types and a facet tracker made from facet centres and facet normals, with the
// members that the shade measurement library calls. The host's real meshes are not rebuilt.
using System;
using System.Collections.Generic;
using System.Threading;
using LanlaZa.Maths.LinearAlgebra;

namespace LanlaZa.Geometry3D.DataStructures.Meshes
{
    public interface IModelAttachedObject
    {
    }

    public interface ITransformationTreeBranch
    {
        void Transform(MatrixAffine4x4d trans);
    }

    public abstract class ModelAttachedObject : IModelAttachedObject
    {
        public string Name { get; set; }
        public bool Visible { get; set; }

        public abstract object Clone();
    }

    public interface IVertexReadOnly
    {
    }

    public interface IFacetReadOnly
    {
    }

    public class BaseObjectTracker<T0, T1>
        where T0 : IVertexReadOnly
        where T1 : IFacetReadOnly
    {
        private readonly Vector3f[] _facetNormals;
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public BaseObjectTracker(Vector3f[] facetCentres, Vector3f[] facetNormals)
        {
            FacetSearchReadOnly = new FacetSearch(facetCentres);
            _facetNormals = facetNormals;
        }

        public FacetSearch FacetSearchReadOnly { get; }

        public Vector3f GetNormalAt(int index) => _facetNormals[index];

        public IDisposable GetReadLock()
        {
            _lock.EnterReadLock();
            return new ReadLock(_lock);
        }

        private sealed class ReadLock : IDisposable
        {
            private readonly ReaderWriterLockSlim _lock;

            public ReadLock(ReaderWriterLockSlim readerWriterLock)
            {
                _lock = readerWriterLock;
            }

            public void Dispose() => _lock.ExitReadLock();
        }
    }

    public sealed class FacetSearch
    {
        private readonly Vector3f[] _facetCentres;

        public FacetSearch(Vector3f[] facetCentres)
        {
            _facetCentres = facetCentres;
        }

        /// <summary>Adds the indices of the facets whose centre lies in the sphere.</summary>
        public void GetPointsInSphere(Vector3f point, float radius, List<int> result)
        {
            for (int index = 0; index < _facetCentres.Length; index++)
            {
                if ((_facetCentres[index].ToVector3d() - point.ToVector3d()).KZ() <= radius)
                    result.Add(index);
            }
        }
    }
}
