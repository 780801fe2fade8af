using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	public class TepStoredMessageHandler
	{
		private readonly string messageFolder;
		/// <summary>
		/// Files end in ".StoredMessage.txt" because ChangeExtension adds the dot, which is what
		/// the "*.StoredMessage.txt" search pattern relies on.
		/// </summary>
		private const string FileExtension = "StoredMessage.txt";

		public TepStoredMessageHandler(string dataDir)
		{
			this.messageFolder = TepObjectUtilities.GetSavedMessagesPathForVersion(dataDir);
		}

		/// <summary>
		/// Stores the message held inside the <paramref name="theMessage"/> parameter.
		/// </summary>
		/// <param name="theMessage">The message to be saved for later use.</param>
		public void WriteMessageToFile(string theMessage)
		{
			// Null or empty messages are dropped and no file is created.
			if (string.IsNullOrEmpty(theMessage))
			{
				return;
			}

			try
			{
				// Gives up quietly if the folder can neither be found nor created.
				if (!Directory.Exists(this.messageFolder) && !FileUtilities.CreateDirectory(this.messageFolder))
				{
					return;
				}

				var messageFilePath = this.GetNewMessageFilePath();
				File.WriteAllText(messageFilePath, theMessage);
			}
			catch (Exception e)
			{
				Logger.Instance.WriteErrorMessageToLog("Error - StoredMessageHandler failed to write message.");
				Logger.Instance.WriteExceptionToLog(e);
			}
		}

		/// <summary>
		/// Retrieves all messages that have been previously saved and deletes all files containing those messages.
		/// </summary>
		/// <returns>A <see cref="IList{T}"/> of strings containing all previously stored messages. Will return null if there is no stored messages.</returns>
		public IList<string> GetAllMessages()
		{
			var messageList = new List<string>();
			try
			{
				if (!Directory.Exists(this.messageFolder))
				{
					return null;
				}

				var messageFiles = Directory.GetFiles(this.messageFolder, $"*.{FileExtension}");
				if (!messageFiles.Any())
				{
					return null;
				}

				foreach (var filePath in messageFiles)
				{
					// The whole file is the message, so multi-line messages are kept whole.
					if (!string.IsNullOrEmpty(GetMessageFromFile(filePath)))
					{
						messageList.Add(GetMessageFromFile(filePath));
					}

					FileUtilities.DeleteFile(filePath);
				}

				return messageList
					.Distinct(StringComparer.CurrentCultureIgnoreCase)
					.ToList();
			}
			catch (Exception e)
			{
				Logger.Instance.WriteErrorMessageToLog($"Error when trying to display a stored message in folder:{this.messageFolder}");
				Logger.Instance.WriteExceptionToLog(e);
				return null;
			}
		}

		/// <summary>
		/// Gets the message from a file.
		/// </summary>
		/// <param name="filePath">Path to the message file.</param>
		/// <returns>Message from the file.</returns>
		private static string GetMessageFromFile(string filePath)
		{
			if (!File.Exists(filePath))
			{
				return string.Empty;
			}

			try
			{
				using (var sr = new StreamReader(filePath))
				{
					return sr.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Logger.Instance.WriteErrorMessageToLog($"Error when trying to read a stored message from filePath: {filePath}");
				Logger.Instance.WriteExceptionToLog(e);
				return string.Empty;
			}
		}

		/// <summary>
		/// Gets a new message file path.
		/// </summary>
		/// <returns>Path to a new message file.</returns>
		private string GetNewMessageFilePath()
		{
			var messageFilePath = Path.Combine(this.messageFolder, Path.GetRandomFileName());
			messageFilePath = Path.ChangeExtension(messageFilePath, FileExtension);
			var tryCount = 1;

			// Retries at most 100 new names; if all clash, the last name is returned even though
			// it exists and will be overwritten.
			while (File.Exists(messageFilePath) && tryCount <= 100)
			{
				messageFilePath = Path.Combine(this.messageFolder, Path.GetRandomFileName());
				messageFilePath = Path.ChangeExtension(messageFilePath, FileExtension);
				tryCount++;
			}

			return messageFilePath;
		}
	}
}
