/*
 * UnityEvent type whose listeners receive an array of string parameters.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace RenpyEvents
{
    [Serializable]
    public class EventWithParams : UnityEvent<string[]>
    {
    }
}
