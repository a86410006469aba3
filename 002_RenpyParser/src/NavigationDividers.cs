using UnityEngine;

public class NavigationDividers : MonoBehaviour {

	private GameObject[] m_Children;

	// Use this for initialization
	void Start () {
		int numChildren = Mathf.Max(0, transform.childCount - 1);
		m_Children = new GameObject[numChildren];
		for(int i = 0; i < m_Children.Length; i++)
		{
			m_Children[i] = transform.GetChild(i).gameObject;
		}
	}
	
	// Update is called once per frame
	void Update () {
		for(int i = 0; i + 1 < m_Children.Length; i += 2)
		{
			m_Children[i+1].SetActive(m_Children[i].activeSelf);
		}
	}
}
