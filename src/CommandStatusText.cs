/*
 * Shows the last console command in a UI Text. Each received command is first shown as failed in
 * the failed color, and it switches to success only if the console then raises its executed event.
 */
using RTC.Base;
using RTC.Core;
using UnityEngine;
using UnityEngine.UI;


public class CommandStatusText : MonoBehaviour {

	#region Fields

	private Text _text;
	private string _prevCommand;

	[SerializeField]
	private Color _executedColor;

	[SerializeField]
	private Color _failedColor;

	#endregion

	#region Methods
 
	/// <summary>
	/// Handlers are attached here and detached in OnDisable, so a disabled label gets no updates;
	/// Unity runs Awake before OnEnable, so _text is already set.
	/// </summary>
	private void OnEnable()
	{
		RTConsole.Instance.CommandReceived += OnCommandReceived;
		RTConsole.Instance.CommandExecuted += OnCommandExecuted;
	}

	private void OnCommandExecuted(object sender, CommandEvent e)
	{
		_text.text = string.Format("Success: {0}", _prevCommand);
		_text.color = _executedColor;
	}

	private void OnCommandReceived(object sender, CommandReceivedEvent e)
	{
		// The command text is kept here because the executed handler builds its message from this
		// stored value rather than from its own event.
		_prevCommand = e.Command;
		
		_text.color = _failedColor;
		_text.text = string.Format("Failed: {0}", _prevCommand);
	}

	private void OnDisable()
	{
		RTConsole.Instance.CommandReceived -= OnCommandReceived;
		RTConsole.Instance.CommandExecuted -= OnCommandExecuted;
	}

	#endregion

	private void Awake()
	{
		_text = GetComponent<Text>();	
	}

}
