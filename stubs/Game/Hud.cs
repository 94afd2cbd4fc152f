// Plain stand-in for the game's chat bubbles and centre messages (Chat, MessageHud), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public class NpcText
    {
        public GameObject m_talker;
        public Vector3 m_offset;
        public string m_topic;
        public string m_text;
        public float m_timeout;
    }

    public readonly List<NpcText> m_npcTexts = new List<NpcText>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.m_talker == talker);
        m_npcTexts.Add(new NpcText { m_talker = talker, m_offset = offset, m_topic = topic, m_text = text, m_timeout = Time.time + ttl });
    }

    private void Update() => m_npcTexts.RemoveAll(t => t.m_talker == null || Time.time > t.m_timeout);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    /// <summary>
    /// Only records the text and ignores type, amount and icon, unlike the game's MessageHud, which
    /// shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_messages.Add(text);
}
