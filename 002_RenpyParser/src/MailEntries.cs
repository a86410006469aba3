/*
 * Asset holding a list of mail records with visibility, read flag, subject, sender, unlock name,
 * timestamp and body.
 */
using UnityEngine;
using System.Collections.Generic;

public class MailEntries : ScriptableObject
{
	[System.Serializable]
	public class Mail
	{
		// Visual Data
		public bool Visible;
		public bool Read;

		public string Subject;
		public string From;

		public string UnlockName;
		public long TimeStamp;
		public string Body;
	}

	public List<Mail> Mails;
}
