/*
 * Holds an attachment as a byte array plus a SecureContentType, built from a file path, a stream
 * or an existing array. The file constructors read the whole file and set the content type's Name
 * to the file name without its directory. The stream constructors rewind the stream and read
 * Length bytes. The byte-array constructors keep the array they are given.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Soldebex.GT.SMTP
{
    public class SecureAttachment
    {
        public SecureAttachment(string fileName)
        {
            // ReadAllBytes loads the entire file into memory. Any I/O exception goes to the
            // caller.
            RawBytes = File.ReadAllBytes(fileName);
            ContentType = new SecureContentType();
            ContentType.Name = Path.GetFileName(fileName);
        }

        public SecureAttachment(string fileName, string mediaType)
        {
            RawBytes = File.ReadAllBytes(fileName);
            ContentType = new SecureContentType(mediaType);
            ContentType.Name = Path.GetFileName(fileName);
        }

        /// <summary>
        /// The supplied SecureContentType object itself is changed, because its Name is overwritten
        /// with the file name.
        /// </summary>
        public SecureAttachment(string fileName, SecureContentType contentType)
        {
            if (contentType == null)
            {
                throw new ArgumentNullException("contentType");
            }

            RawBytes = File.ReadAllBytes(fileName);
            ContentType = contentType;
            ContentType.Name = Path.GetFileName(fileName);
        }

        public SecureAttachment(Stream contentStream, string name)
        {
            if (contentStream == null)
            {
                throw new ArgumentNullException("contentStream");
            }

            // The reader is not disposed, so the caller's stream stays open and remains the
            // caller's to close.
            BinaryReader reader = new BinaryReader(contentStream);
            // Rewinding reads the content from the start whatever the current position is. This
            // needs a seekable stream.
            contentStream.Position = 0;
            // Length is cast to int. ReadBytes returns fewer bytes if the stream ends early.
            RawBytes = reader.ReadBytes((int)contentStream.Length);

            ContentType = new SecureContentType();
            ContentType.Name = name;
        }

        public SecureAttachment(Stream contentStream, SecureContentType contentType)
        {
            if (contentStream == null)
            {
                throw new ArgumentNullException("contentStream");
            }

            BinaryReader reader = new BinaryReader(contentStream);
            contentStream.Position = 0;
            RawBytes = reader.ReadBytes((int)contentStream.Length);

            ContentType = contentType;
        }

        public SecureAttachment(Stream contentStream, string name, string mediaType)
        {
            if (contentStream == null)
            {
                throw new ArgumentNullException("contentStream");
            }

            BinaryReader reader = new BinaryReader(contentStream);
            contentStream.Position = 0;
            RawBytes = reader.ReadBytes((int)contentStream.Length);

            ContentType = new SecureContentType(mediaType);
            ContentType.Name = name;
        }

        public SecureAttachment(byte[] contentBytes, string name)
        {
            // The array is stored, not copied, so later changes by the caller show up in RawBytes.
            RawBytes = contentBytes;

            ContentType = new SecureContentType();
            ContentType.Name = name;
        }

        /// <summary>
        /// The content type is kept as given, including whatever Name it already has.
        /// </summary>
        public SecureAttachment(byte[] contentBytes, SecureContentType contentType)
        {
            RawBytes = contentBytes;
            ContentType = contentType;
        }

        public SecureAttachment(byte[] contentBytes, string name, string mediaType)
        {
            RawBytes = contentBytes;

            ContentType = new SecureContentType(mediaType);
            ContentType.Name = name;
        }

        /// <summary>
        /// Private setters fix both values once construction is done.
        /// </summary>
        internal byte[] RawBytes { get; private set; }

        public SecureContentType ContentType { get; private set; }
    }
}
