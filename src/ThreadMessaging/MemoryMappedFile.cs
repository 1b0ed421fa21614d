/*
 * Named shared memory that server processes on one machine use to exchange state (the list of
 * allocated devices). Backed by a file of that name in the temp directory, mapped with
 * System.IO.MemoryMappedFiles: Mono's named maps are not shared between processes, a mapped file is.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Mmf = System.IO.MemoryMappedFiles;

namespace ThreadMessaging
{
	/// <summary>
	/// A named memory map, created or opened by name.
	/// </summary>
	public sealed class MemoryMappedFile : IDisposable
	{
		public enum FileAccess
		{
			ReadOnly,
			ReadWrite
		}

		private readonly Mmf.MemoryMappedFile m_File;

		private MemoryMappedFile(Mmf.MemoryMappedFile file)
		{
			m_File = file;
		}

		/// <summary>
		/// Opens the map of that name, creating it with size bytes (zeroed) when no process has it yet.
		/// </summary>
		public static MemoryMappedFile CreateFile(string name, FileAccess access, int size)
		{
			try
			{
				FileStream stream = new FileStream(Path.Combine(Path.GetTempPath(), name), FileMode.OpenOrCreate,
					System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
				if (stream.Length < size)
					stream.SetLength(size);
				return new MemoryMappedFile(Mmf.MemoryMappedFile.CreateFromFile(stream, null, size,
					access == FileAccess.ReadWrite ? Mmf.MemoryMappedFileAccess.ReadWrite : Mmf.MemoryMappedFileAccess.Read,
					HandleInheritability.None, false));
			}
			catch (Exception)
			{
				throw new MemoryMappingFailedException();
			}
		}

		public MemoryMappedFileView CreateView(long offset, long size, MemoryMappedFileView.ViewAccess access)
		{
			return new MemoryMappedFileView(m_File.CreateViewAccessor(offset, size,
				access == MemoryMappedFileView.ViewAccess.ReadWrite ? Mmf.MemoryMappedFileAccess.ReadWrite : Mmf.MemoryMappedFileAccess.Read));
		}

		public void Dispose()
		{
			m_File.Dispose();
		}
	}

	/// <summary>
	/// A view on a part of a memory map; offsets are relative to the view.
	/// </summary>
	public sealed class MemoryMappedFileView : IDisposable
	{
		public enum ViewAccess
		{
			ReadOnly,
			ReadWrite
		}

		private readonly Mmf.MemoryMappedViewAccessor m_Accessor;

		internal MemoryMappedFileView(Mmf.MemoryMappedViewAccessor accessor)
		{
			m_Accessor = accessor;
		}

		public byte ReadByte(long offset)
		{
			return m_Accessor.ReadByte(offset);
		}

		public void WriteByte(byte value, long offset)
		{
			m_Accessor.Write(offset, value);
		}

		/// <summary>
		/// Reads an object that WriteSerialize stored at offset.
		/// </summary>
		public object ReadDeserialize(long offset)
		{
			byte[] data = new byte[m_Accessor.Capacity - offset];
			m_Accessor.ReadArray(offset, data, 0, data.Length);
			using (MemoryStream stream = new MemoryStream(data))
				return new BinaryFormatter().Deserialize(stream);
		}

		/// <summary>
		/// Stores a serializable object at offset; it must fit in the view.
		/// </summary>
		public void WriteSerialize(object obj, long offset)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, obj);
				if (stream.Length > m_Accessor.Capacity - offset)
					throw new MemoryMappedArrayFailedException();
				m_Accessor.WriteArray(offset, stream.GetBuffer(), 0, (int)stream.Length);
			}
		}

		public void Dispose()
		{
			m_Accessor.Dispose();
		}
	}
}
