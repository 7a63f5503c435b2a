/*
 * Sets up one level-selection cell from a zero-based level index, a locked flag and a star count.
 * It swaps between the active and inactive object groups, shows the earned stars, and passes the
 * stored level index back through the Configure callback when pressed.
 */
using Core.Localisation;
using Core.Utils;
using System;
using UnityEngine;
using UnityEngine.UI;

public class LevelSelectCell : BaseBehaviour
{
    [SerializeField]
    private Text[] m_levelNumbers;
    [SerializeField]
    private GameObject m_activeObjects;
    [SerializeField]
    private GameObject m_inactiveObjects;
    [SerializeField]
    private GameObject m_completeText;
    [SerializeField]
    private GameObject[] m_incompletedStars;
    [SerializeField]
    private GameObject[] m_completedStars;

    private Action<int> m_clickCallback;
    private int m_level;

    //
    //
    // SETUP
    //
    //
    public void Configure(int level, bool locked, int unlockedStars, Action<int> clickCallback)
    {
        m_level = level;
        m_clickCallback = clickCallback;
        m_activeObjects.SetActive(!locked);
        m_inactiveObjects.SetActive(locked);
        for (int i = 0; i < m_levelNumbers.Length; i++)
        {
            m_levelNumbers[i].text = (m_level + 1).ToString();
        }
        // set up the stars
        for (int i = 0; i < m_completedStars.Length; i++)
        {
            // Stars below the unlockedStars count show filled and the rest show empty; with 2
            // earned and three stars, indexes 0 and 1 fill and index 2 stays empty.
            m_completedStars[i].SetActive(unlockedStars > i);
            m_incompletedStars[i].SetActive(unlockedStars <= i);
        }
    }


    //
    //
    // HANDLING EVENTS
    //
    //
    public void OnClick()
    {
        m_clickCallback?.Invoke(m_level);
    }
}
