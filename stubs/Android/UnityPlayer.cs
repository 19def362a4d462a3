// Stand-in for the Android Java side that the Unity player offers to C# through the Android bridge:
// com.unity3d.player.UnityPlayer (the current activity), android.app.Activity (startActivity) and
// android.content.Intent (target activity class and string extras). Only what the SDK reaches.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Stubs.Android
{
    [JavaClass("com.unity3d.player.UnityPlayer")]
    public class UnityPlayer
    {
        /// <summary>The activity the Unity player runs in.</summary>
        public static Activity currentActivity = new Activity();
    }

    [JavaClass("android.app.Activity")]
    public class Activity
    {
        private Intent intent;

        /// <summary>
        /// Starts the activity class the intent names: a new instance of it is created and its
        /// onCreate runs with the intent (and so the intent's extras).
        /// </summary>
        public void startActivity(Intent intent)
        {
            Activity started = (Activity)Activator.CreateInstance(intent.ActivityClass);
            started.intent = intent;
            started.onCreate();
        }

        public Intent getIntent()
        {
            return intent;
        }

        protected virtual void onCreate()
        {
        }
    }

    [JavaClass("android.content.Intent")]
    public class Intent
    {
        private readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent(Activity packageContext, Type activityClass)
        {
            ActivityClass = activityClass;
        }

        /// <summary>The activity class the intent starts (Java's component class).</summary>
        public Type ActivityClass { get; }

        public Intent putExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        /// <summary>The string extra of that name, null when the intent has none.</summary>
        public string getStringExtra(string name)
        {
            extras.TryGetValue(name, out string value);
            return value;
        }
    }
}
