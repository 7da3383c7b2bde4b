// Stand-in for Unity's GPU device: compute buffers in main memory, compute shaders loaded from the project's real
// .compute files (kernel names from their #pragma kernel lines, group sizes from their [numthreads]), and a
// Dispatch that runs every thread of the kernel's CPU version kept in stubs/UnityEngine/Kernels/, reading the same
// buffers and values by the same names. AsyncGPUReadback answers one frame after the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }

    public sealed class ComputeBuffer
    {
        internal byte[] _data;
        internal int _counter;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default)
        {
        }

        /// <summary>
        /// The type argument is ignored in this stub, so every buffer is plain bytes and any bound
        /// buffer can take Append, whereas Unity creates a buffer of the requested type.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be positive");
            this.count = count;
            this.stride = stride;
            _data = new byte[count * stride];
        }

        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        public bool IsValid() => _data != null;

        public void SetData<T>(T[] data) where T : struct => SetData(data, 0, 0, data.Length);

        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray(), 0, 0, data.Count);

        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => SetData(data.GetRange(managedBufferStartIndex, count).ToArray(), 0, computeBufferStartIndex, count);

        public void SetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            MemoryMarshal.AsBytes(new Span<T>(data, managedBufferStartIndex, count)).CopyTo(new Span<byte>(_data, computeBufferStartIndex * size, count * size));
        }

        public void GetData<T>(T[] data) where T : struct => GetData(data, 0, 0, Math.Min(data.Length, _data.Length / Marshal.SizeOf<T>()));

        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            new ReadOnlySpan<byte>(_data, computeBufferStartIndex * size, count * size).CopyTo(MemoryMarshal.AsBytes(new Span<T>(data, managedBufferStartIndex, count)));
        }

        public void SetCounterValue(uint counterValue) => _counter = (int)counterValue;

        /// <summary>Writes the append counter of src as an int at a byte offset of dst.</summary>
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes)
        {
            BitConverter.TryWriteBytes(new Span<byte>(dst._data, dstOffsetBytes, 4), src._counter);
        }

        public void Release() => _data = null;
    }

    /// <summary>Stand-in only: names the project .compute file a static class is the CPU version of.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ComputeFileAttribute : Attribute
    {
        public readonly string FileName;

        public ComputeFileAttribute(string fileName)
        {
            FileName = fileName;
        }
    }

    /// <summary>Stand-in only: what one thread of a CPU kernel reads and writes, by the shader's names.</summary>
    public sealed class KernelContext
    {
        private readonly ComputeShader _shader;
        private readonly int _kernel;

        internal KernelContext(ComputeShader shader, int kernel)
        {
            _shader = shader;
            _kernel = kernel;
        }

        public int GetInt(string name) => _shader._values.TryGetValue(name, out object v) ? Convert.ToInt32(v) : 0;
        public float GetFloat(string name) => _shader._values.TryGetValue(name, out object v) ? Convert.ToSingle(v) : 0f;
        public Vector4 GetVector(string name) => _shader._values.TryGetValue(name, out object v) ? (Vector4)v : default;
        public Matrix4x4 GetMatrix(string name) => _shader._values.TryGetValue(name, out object v) ? (Matrix4x4)v : Matrix4x4.zero;

        public Span<T> Buffer<T>(string name) where T : unmanaged => MemoryMarshal.Cast<byte, T>(Bound(name)._data.AsSpan());

        public void Append<T>(string name, T value) where T : unmanaged
        {
            ComputeBuffer buffer = Bound(name);
            MemoryMarshal.Cast<byte, T>(buffer._data.AsSpan())[buffer._counter++] = value;
        }

        private ComputeBuffer Bound(string name)
        {
            if (!_shader._buffers.TryGetValue((_kernel, name), out ComputeBuffer buffer) || !buffer.IsValid())
                throw new InvalidOperationException($"{_shader.name}: kernel {_shader._kernels[_kernel]} has no valid buffer bound as '{name}'");
            return buffer;
        }
    }

    public sealed class ComputeShader : Object
    {
        internal readonly List<string> _kernels = new List<string>();
        internal readonly List<Vector3Int> _groupSizes = new List<Vector3Int>();
        internal readonly List<Action<KernelContext, int, int, int>> _cpuKernels = new List<Action<KernelContext, int, int, int>>();
        internal readonly Dictionary<(int, string), ComputeBuffer> _buffers = new Dictionary<(int, string), ComputeBuffer>();
        internal readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>Stand-in only: loads a project .compute file and finds the CPU version of its kernels.</summary>
        internal static ComputeShader LoadFromFile(string path)
        {
            string source = File.ReadAllText(path);
            string fileName = Path.GetFileName(path);
            var shader = new ComputeShader { name = Path.GetFileNameWithoutExtension(path) };
            Type cpu = null;
            foreach (Type t in typeof(ComputeShader).Assembly.GetTypes())
            {
                if (t.GetCustomAttribute<ComputeFileAttribute>()?.FileName == fileName) cpu = t;
            }
            foreach (Match m in Regex.Matches(source, @"^\s*#pragma\s+kernel\s+(\w+)", RegexOptions.Multiline))
            {
                string kernel = m.Groups[1].Value;
                Match threads = Regex.Match(source, @"\[numthreads\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)\]\s*void\s+" + kernel + @"\s*\(");
                if (!threads.Success) throw new InvalidDataException($"{fileName}: no [numthreads] for kernel {kernel}");
                MethodInfo method = cpu?.GetMethod(kernel, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (method == null) throw new InvalidDataException($"{fileName}: no CPU version of kernel {kernel} in stubs/UnityEngine/Kernels");
                shader._kernels.Add(kernel);
                shader._groupSizes.Add(new Vector3Int(int.Parse(threads.Groups[1].Value), int.Parse(threads.Groups[2].Value), int.Parse(threads.Groups[3].Value)));
                shader._cpuKernels.Add(method.CreateDelegate<Action<KernelContext, int, int, int>>());
            }
            return shader;
        }

        public int FindKernel(string name)
        {
            int index = _kernels.IndexOf(name);
            if (index < 0) throw new ArgumentException($"Kernel '{name}' not found in {this.name}");
            return index;
        }

        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => _buffers[(kernelIndex, name)] = buffer;
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => SetBuffer(kernelIndex, Shader.NameOfId(nameID), buffer);
        public void SetInt(string name, int value) => _values[name] = value;
        public void SetInt(int nameID, int value) => SetInt(Shader.NameOfId(nameID), value);
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOfId(nameID), value);
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOfId(nameID), value);
        public void SetMatrix(string name, Matrix4x4 value) => _values[name] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => SetMatrix(Shader.NameOfId(nameID), value);

        /// <summary>Runs every thread of every group, one after another.</summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            Vector3Int size = _groupSizes[kernelIndex];
            Action<KernelContext, int, int, int> kernel = _cpuKernels[kernelIndex];
            var context = new KernelContext(this, kernelIndex);
            // Threads run in a fixed order here, with z outermost and x innermost, so items a
            // kernel appends always land in the same order, unlike the GPU, where threads run in
            // parallel and the append order can change between runs.
            int nx = threadGroupsX * size.x, ny = threadGroupsY * size.y, nz = threadGroupsZ * size.z;
            for (int z = 0; z < nz; z++)
            {
                for (int y = 0; y < ny; y++)
                {
                    for (int x = 0; x < nx; x++)
                    {
                        kernel(context, x, y, z);
                    }
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        private readonly byte[] _snapshot;
        private readonly int _frame;

        internal AsyncGPUReadbackRequest(byte[] snapshot)
        {
            _snapshot = snapshot;
            _frame = Time.frameCount;
        }

        /// <summary>Done from the frame after the request.</summary>
        public bool done => Time.frameCount > _frame;
        public bool hasError => _snapshot == null;

        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (!done) throw new InvalidOperationException("AsyncGPUReadbackRequest.GetData before the request is done");
            var data = new T[_snapshot.Length / Marshal.SizeOf<T>()];
            _snapshot.AsSpan(0, data.Length * Marshal.SizeOf<T>()).CopyTo(MemoryMarshal.AsBytes(data.AsSpan()));
            return new Unity.Collections.NativeArray<T>(data);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src) => Request(src, src._data?.Length ?? 0, 0);

        /// <summary>Copies the bytes as the GPU holds them now; a released buffer gives a request with an error.</summary>
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, int size, int offset)
        {
            if (!src.IsValid() || offset + size > src._data.Length) return new AsyncGPUReadbackRequest(null);
            return new AsyncGPUReadbackRequest(src._data.AsSpan(offset, size).ToArray());
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;

        internal NativeArray(T[] items)
        {
            _items = items;
        }

        public int Length => _items.Length;

        /// <summary>
        /// This indexer is read-only in this stub, unlike Unity's NativeArray, whose indexer can
        /// also set elements.
        /// </summary>
        public T this[int index] => _items[index];

        public T[] ToArray() => (T[])_items.Clone();
    }
}
