/*
 * Tracks finger taps on the cube to detect spamming, recent level-ups and taps that should block
 * menu buttons. Tap events update a rolling average of tap intervals and the last tap time. Update
 * disables the GUI for a short window after each tap. LateUpdate records the combo time from a
 * flag that level-up events set.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TappingStateManager : MonoBehaviour {
	public static TappingStateManager Me;
	
	public float SpammingTapSpeed = 0.05f;
	public float SpeedComboingInterval = 0.5f;
	public int NumNotesPreventComboSpamming = 5;
	public float timeWaitAfterCubeTapToOpenMenu = 0.4f;
	
	bool isGuiDisabled = false;
	/// <summary>
	/// Starts far in the past so the GUI begins enabled and the first tap interval is Time.time
	/// plus 50.
	/// </summary>
	float lastTapOrMissTime = -50;
	Queue<float> prevTapSpeeds;
	float oneOverNumComboSpamming;
	bool chainResetSinceSpammingStart = false;
	float averageTapSpeed;
	float lastComboTime = -50;
	bool comboOccured = false;
	
	public bool IsGuiDisabled { get { return isGuiDisabled; } }
	public float LastTapOrMissTime { get { return this.lastTapOrMissTime; } }
	
	public bool IsSpamming() { return this.averageTapSpeed <= SpammingTapSpeed; }
	public bool IsSpeedComboing() { return Time.time-lastComboTime < SpeedComboingInterval; }
	
	public bool UnintentionalMenuButtonTap() {
		bool wasGuiDisabled = isGuiDisabled;
		return wasGuiDisabled;
	}
	
	void CalcAverageTapSpeed() {
		float curTapTime = Time.time - this.lastTapOrMissTime;
		// Keeps a rolling mean over the last N intervals. Once the queue is full, the oldest
		// interval drops out by a 1/N share. Before that, the mean is rebuilt from scratch: a mean
		// of 0.3 over 2 intervals plus a new 0.6 gives 0.4.
		if(prevTapSpeeds.Count == NumNotesPreventComboSpamming) {
			float toRemove = prevTapSpeeds.Dequeue();
			toRemove *= oneOverNumComboSpamming;
			averageTapSpeed -= toRemove;
			averageTapSpeed += curTapTime*oneOverNumComboSpamming;
		} else {
			averageTapSpeed *= prevTapSpeeds.Count;
			averageTapSpeed += curTapTime;
			averageTapSpeed /= prevTapSpeeds.Count + 1;
		}
		prevTapSpeeds.Enqueue(curTapTime);
	}
	
	void TapEventOccurred(GameEventType type) {
		if(type == GameEventType.FINGERTAPPEDCUBEFACE) {
			CalcAverageTapSpeed();
			this.lastTapOrMissTime = Time.time;
		}
	}
	
	void LevelUpEventOccurred(GameEventType type) {
		if(type == GameEventType.LEVELUP) {
			this.comboOccured = true;
		}
	}
	
	void Awake() {
		Me = this;
	}
	
	void OnEnable() {
		prevTapSpeeds = new Queue<float>(NumNotesPreventComboSpamming);
		oneOverNumComboSpamming = 1.0f/NumNotesPreventComboSpamming;
		ToolManager.OnFingerTappedCubeFace += this.TapEventOccurred;
		ChainingManager.OnLevelUp += this.LevelUpEventOccurred;
	}
	
	void OnDisable() {
		ToolManager.OnFingerTappedCubeFace -= this.TapEventOccurred;
		ChainingManager.OnLevelUp -= this.LevelUpEventOccurred;
	}
	
	void Update() {
		isGuiDisabled = Time.time - this.lastTapOrMissTime < timeWaitAfterCubeTapToOpenMenu;
	}
	
	void LateUpdate() {
		if(this.comboOccured) {
			this.lastComboTime = Time.time;
			this.comboOccured = false;
		}
	}
}
