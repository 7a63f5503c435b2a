using System;

namespace Core.Utils
{
    /// <summary>
    /// A Graph API scores answer, {"data":[{"user":{"id","name"},"score"}]}, read with JsonUtility.
    /// </summary>
    [Serializable]
    public class FBLeaderboardData
    {
        public Data[] data;

        [Serializable]
        public class Data
        {
            public User user;
            public int score;
        }

        [Serializable]
        public class User
        {
            public string id;
            public string name;
        }
    }
}
