/*
 * Every frame, reads either the current or the best time-attack time from GameManager, depending
 * on isBestTime, and writes it into the attached Text as minutes:seconds:hundredths; a negative
 * time is shown as 99:99:99.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Footsies{
    public class TimeAttackTimeController : MonoBehaviour{
        [SerializeField] private bool isBestTime;

        Text text;

        private void Awake(){
            text = GetComponent<Text>();
        }

        private void Update(){
            float timer = Singleton<GameManager>.Instance.timeAttackTime;
            if(isBestTime){
                timer = Singleton<GameManager>.Instance.timeAttackBestTime;
            }
            
            if(timer < 0){
                text.text = "99:99:99";
                return;
            }

            // Example: 125.678 gives minutes 2, a remainder of 5.678, seconds 5 and hundredths 67,
            // shown as 02:05:67; minutes are clamped only after the remainder is taken.
            int minutes = (int)timer / 60;
            timer -= minutes * 60;
            minutes = Mathf.Clamp(minutes, 0, 99);
            int seconds = Mathf.Clamp((int)timer, 0, 99);
            int hundredths = (int)((timer-(int)timer)*100);

            text.text = minutes.ToString("D2") + ":" + seconds.ToString("D2") + ":" + hundredths.ToString("D2");
        }
    }
}
