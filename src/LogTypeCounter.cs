/*
 * Keeps a running count of console log entries whose type string equals the configured _type and
 * shows it in a label. The count goes up on each matching add, down on each matching remove, and
 * back to zero when the logs are cleared.
 */
using System;
using RTC.Base;
using RTC.Core;
using UnityEngine;
using UnityEngine.UI;

public class LogTypeCounter : MonoBehaviour {

	[SerializeField]
	private Text _countLabel;

	[SerializeField]
	private string _type;

	/// <summary>
	/// Starts at zero, so entries added before the handlers were attached are not counted.
	/// </summary>
	private int _count;

	private void OnEnable()
	{
		RTConsole.Instance.Logger.LogAdded += OnLogAdded;
		RTConsole.Instance.Logger.LogRemoved += OnLogRemoved;
		RTConsole.Instance.Logger.LogsCleared += OnLogsCleared;
	}

	private void OnLogsCleared(object sender, EventArgs e)
	{
		_count = 0;
		_countLabel.text = _count.ToString();
	}

	private void OnLogRemoved(object sender, LoggerEvent e)
	{
		if (e.Log.Type == _type)
		{
			_count--;
			_countLabel.text = _count.ToString();
		}
	}

	private void OnLogAdded(object sender, LoggerEvent e)
	{
		if (e.Log.Type == _type)
		{
			_count++;
			_countLabel.text = _count.ToString();
		}
	}

	private void OnDisable()
	{
		RTConsole.Instance.Logger.LogAdded -= OnLogAdded;
		RTConsole.Instance.Logger.LogRemoved -= OnLogRemoved;
		RTConsole.Instance.Logger.LogsCleared -= OnLogsCleared;
	}
}
