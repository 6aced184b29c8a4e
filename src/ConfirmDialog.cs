/*
 * The modal question box behind HUD.Confirm, Ask and Alert. Show fills the title, body and
 * buttons and opens it; the confirm button fires onConfirm (after being held for holdSeconds when
 * that is above zero, with a bar filling meanwhile), the cancel button and Close fire onCancel; a
 * one-button box (Alert) has only onConfirm, which Close fires too. Either way the box closes
 * first, so a callback may open the next dialog.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO
{
    /// <summary>Confirm/cancel modal on the modal canvas.</summary>
    public class ConfirmDialog
    {
        readonly GameObject root;
        readonly TextMeshProUGUI title, body, confirmText, cancelText;
        readonly Button confirmButton, cancelButton;
        readonly Image holdFill;
        Action onConfirm, onCancel;
        float hold, held;
        bool holding, single, swallowClick;

        public bool IsOpen => root.activeSelf;

        public ConfirmDialog(RectTransform modalRoot)
        {
            var shade = UIFactory.Image(modalRoot, "ConfirmShade", null, new Color(0f, 0f, 0f, 0.6f));
            UIFactory.Stretch(shade.rectTransform);
            shade.raycastTarget = true;
            root = shade.gameObject;
            var panel = UIFactory.Panel(shade.transform, "Confirm", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760f, 380f));
            title = UIFactory.Text(panel.transform, "Title", "", 34f, UITheme.GoldBright, TextAlignmentOptions.Center, true);
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(700f, 50f));
            body = UIFactory.Text(panel.transform, "Body", "", 24f, UITheme.Ink);
            UIFactory.Place(body.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 20f), new Vector2(680f, 170f));
            confirmButton = UIFactory.StyledButton(panel.transform, "ConfirmYes", "", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(150f, 28f), new Vector2(260f, 70f), null, UIFactory.ButtonStyle.Primary);
            cancelButton = UIFactory.StyledButton(panel.transform, "ConfirmNo", "", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-150f, 28f), new Vector2(260f, 70f), () => Finish(false), UIFactory.ButtonStyle.Ghost);
            confirmText = confirmButton.GetComponentInChildren<TextMeshProUGUI>();
            cancelText = cancelButton.GetComponentInChildren<TextMeshProUGUI>();
            holdFill = UIFactory.Image(confirmButton.transform, "HoldFill", ProceduralTextures.WhiteSprite(), new Color(1f, 1f, 1f, 0.3f));
            UIFactory.Stretch(holdFill.rectTransform, 4f, 4f, 4f, 4f);
            holdFill.type = Image.Type.Filled; holdFill.fillMethod = Image.FillMethod.Horizontal; holdFill.raycastTarget = false;
            holdFill.transform.SetSiblingIndex(0);
            // Holding is measured between press and release; a plain click confirms only when no hold
            // is asked. The click that ends a completed hold is swallowed, so it cannot also confirm
            // a dialog the callback opened.
            UIFactory.AddPointerHandlers(confirmButton.gameObject, _ => { holding = true; held = 0f; swallowClick = false; }, _ => { holding = false; held = 0f; holdFill.fillAmount = 0f; });
            confirmButton.onClick.AddListener(() => { if (swallowClick) swallowClick = false; else if (hold <= 0f) Finish(true); });
            root.SetActive(false);
        }

        public void Show(string titleText, string bodyText, string confirmLabel, bool danger, Action confirm, Action cancel,
            float holdSeconds, string cancelLabel, bool singleButton)
        {
            title.text = titleText ?? "";
            body.text = bodyText ?? "";
            confirmText.text = string.IsNullOrEmpty(confirmLabel) ? "Tamam" : confirmLabel;
            if (holdSeconds > 0f) confirmText.text += " (basılı tut)";
            cancelText.text = string.IsNullOrEmpty(cancelLabel) ? "Vazgeç" : cancelLabel;
            confirmButton.GetComponent<Image>().color = danger ? new Color(0.66f, 0.2f, 0.15f) : new Color(0.98f, 0.78f, 0.38f);
            confirmText.color = danger ? UITheme.GoldBright : new Color(0.12f, 0.08f, 0.03f);
            cancelButton.gameObject.SetActive(!singleButton);
            confirmButton.GetComponent<RectTransform>().anchoredPosition = new Vector2(singleButton ? 0f : 150f, 28f);
            onConfirm = confirm; onCancel = cancel;
            hold = holdSeconds; held = 0f; holding = false; single = singleButton;
            holdFill.fillAmount = 0f;
            root.transform.SetAsLastSibling();
            root.SetActive(true);
        }

        /// <summary>Esc and outside callers close the box as a cancel, or with its only button's action.</summary>
        public void Close() { if (IsOpen) Finish(single); }

        public void Update(float dt)
        {
            if (!IsOpen || hold <= 0f || !holding) return;
            held += dt;
            holdFill.fillAmount = held / hold;
            if (held >= hold) { holding = false; swallowClick = true; Finish(true); }
        }

        void Finish(bool confirmed)
        {
            var act = confirmed ? onConfirm : onCancel;
            onConfirm = onCancel = null;
            root.SetActive(false);
            act?.Invoke();
        }
    }
}
