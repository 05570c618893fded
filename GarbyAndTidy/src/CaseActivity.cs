/*
 * Shows one complaint case in full and lets the user add comments with an optional photo, rate and
 * send feedback, and follow status changes. OnCreate, or OnRestoreInstanceState after recreation,
 * fills the header from the case, loads comments into the shared _comments list behind the
 * RecyclerView adapter, fetches the case's images and decides which input boxes are visible.
 * Photos from the camera or the gallery come back through OnActivityResult, are downscaled to JPEG
 * and held in _postImage until OnSend posts them. After a post or a CommentWatcher callback,
 * RefreshCommentsAsync reloads the list and status, and UpdateCommentAvailability and
 * FixListHeight resize the list to fit. OnSaveInstanceState writes each piece of state under a key
 * that OnRestoreInstanceState reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.Core.Content;
using Java.IO;
using System.Net.Http;
using Android.Text;
using Android.Media;
using AndroidX.Core.App;
using Android.Util;
using Android.Graphics;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace GarbyAndTidy
{
    [Activity(
        Label = "@string/app_name",
        Name = "com.garlelin.garbyandtidy.CaseActivity",
        WindowSoftInputMode = SoftInput.AdjustResize,
        Icon = "@mipmap/logo"
    )]
	public class CaseActivity : AppCompatActivity
    {
        /// <summary>
        /// The case being shown. It comes from the "case_case" intent extra on first launch, or
        /// from the saved bundle after recreation. Its Status is overwritten when a refresh finds a
        /// newer stored status.
        /// </summary>
        private UserTicketModel _case;
        private RecyclerView _listView;
        /// <summary>
        /// Backing list shared with _adapter. It is cleared and refilled in place rather than
        /// replaced, so the adapter keeps seeing the same list object.
        /// </summary>
        private List<TicketCommentViewModel> _comments;
        private CommentAdapter _adapter;
        private ServiceAuthModel _authDetails;
        /// <summary>
        /// Photo chosen for the next comment, base64 JPEG. When it is non-null, photo1 is disabled
        /// and photo2 acts as a remove button.
        /// </summary>
        private ImageModel _postImage;
        /// <summary>
        /// True once comments have been loaded. On restore it decides between reusing the comments
        /// saved in the bundle and loading them again.
        /// </summary>
        private bool _fetched;
        /// <summary>
        /// File the camera writes to. It is saved in the bundle so a result that arrives after
        /// recreation can still be opened.
        /// </summary>
        private string _cameraPath;
        /// <summary>
        /// Set by every constructor call, so it refers to the most recently constructed instance.
        /// </summary>
        internal static CaseActivity _latest;
        /// <summary>
        /// Pending validation message. It stays non-null while its dialog is open, so the dialog is
        /// shown again after recreation. Dismissing the dialog clears it.
        /// </summary>
        private string _errors;
        /// <summary>
        /// True while a submit-error dialog is open, saved as "case_errors2" so the dialog
        /// reappears after recreation.
        /// </summary>
        private bool _submitErrorShown;
        /// <summary>
        /// Last measured width and height of linearLayoutChrome. A non-forced FixListHeight
        /// recomputes only when either one differs.
        /// </summary>
        private int _width;
        private int _height;
        /// <summary>
        /// Height of the message EditText at the last FixListHeight. OnTextChange compares against
        /// it to spot growth or shrinkage.
        /// </summary>
        private int _msgHeight;
        private bool _canFeedback;
        private int _feedbackHeight;
        /// <summary>
        /// Number of filled stars, from 0 (none chosen) to 5.
        /// </summary>
        private int _rating;
        public CaseActivity() : base()
        {
            _latest = this;
        }
        /// <summary>
        /// Returns Canceled to the caller and closes the screen.
        /// </summary>
        public void OnBack(object sender, EventArgs e)
        {
            SetResult(Android.App.Result.Canceled, new Intent());
            Finish();
        }
        public void OnClick(object sender, EventArgs e)
        {
        }
        void DismissErrors(object o, DialogClickEventArgs e)
        {
            _errors = null;
        }
        void DismissSubmitError(object o, DialogClickEventArgs e)
        {
            _submitErrorShown = false;
        }
        /// <summary>
        /// Multiplying by opaque white leaves the background unchanged. Alpha 140 fades it to about
        /// 55% opacity, which marks the button as disabled.
        /// </summary>
        void SetButtonEnabled(Button btn, bool f)
        {
            btn.Enabled = f;
            if (f)
            {
                btn.Background.SetColorFilter(new PorterDuffColorFilter(new Android.Graphics.Color(255, 255, 255), PorterDuff.Mode.Multiply));
            } else
            {
                btn.Background.SetColorFilter(new PorterDuffColorFilter(new Android.Graphics.Color(255, 255, 255, 140), PorterDuff.Mode.Multiply));
            }
        }
        private void SetStarState(ImageButton btn, bool f)
        {
            if (f)
            {
                btn.SetImageResource(Resource.Drawable.star_full);
            } else
            {
                btn.SetImageResource(Resource.Drawable.star_empty);
            }
        }
        /// <summary>
        /// Star n is full when r is at least n. For example, r = 3 fills stars 1 to 3 and empties 4
        /// and 5, and r = 0 empties all five.
        /// </summary>
        private void SetRating(int r)
        {
            _rating = r;
            SetStarState(FindViewById<ImageButton>(Resource.Id.starbtn1), r > 0);
            SetStarState(FindViewById<ImageButton>(Resource.Id.starbtn2), r > 1);
            SetStarState(FindViewById<ImageButton>(Resource.Id.starbtn3), r > 2);
            SetStarState(FindViewById<ImageButton>(Resource.Id.starbtn4), r > 3);
            SetStarState(FindViewById<ImageButton>(Resource.Id.starbtn5), r > 4);
        }
        /// <summary>
        /// Sets _submitErrorShown before showing the dialog, so a recreation while it is open shows
        /// it again. When AjaxUtil reports a connection error, a connection message is chosen
        /// instead of the general submit failure.
        /// </summary>
        void SubmitError()
        {
            var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
            bool um = prefs.GetBoolean("use_maltese", false);
            _submitErrorShown = true;
            if (AjaxUtil.IsConnectionError)
            {
                new AlertDialog.Builder(this)
                    .SetMessage(GetString(um ? Resource.String.connection_error_msg_mt : Resource.String.connection_error_msg))
                    .SetTitle(GetString(um ? Resource.String.error_title_mt : Resource.String.error_title))
                    .SetPositiveButton("OK", DismissSubmitError)
                    .SetCancelable(false)
                    .Show();
            }
            else
            {
                new AlertDialog.Builder(this)
                    .SetMessage(GetString(um ? Resource.String.submit_error_msg_mt : Resource.String.submit_error_msg))
                    .SetTitle(GetString(um ? Resource.String.submit_error_title_mt : Resource.String.submit_error_title))
                    .SetPositiveButton("OK", DismissSubmitError)
                    .SetCancelable(false)
                    .Show();
            }
        }
        public void OnStar1(object sender, EventArgs e)
        {
            SetRating(1);
        }
        public void OnStar2(object sender, EventArgs e)
        {
            SetRating(2);
        }
        public void OnStar3(object sender, EventArgs e)
        {
            SetRating(3);
        }
        public void OnStar4(object sender, EventArgs e)
        {
            SetRating(4);
        }
        public void OnStar5(object sender, EventArgs e)
        {
            SetRating(5);
        }
        /// <summary>
        /// Validates the message and photo first. It then disables all three buttons for the whole
        /// round trip, so the same comment can't be sent twice. A null response from the post
        /// counts as failure and opens the submit-error dialog.
        /// </summary>
        public async void OnSend(object sender, EventArgs e)
        {
            var m = new TicketCommentModel();
            var v = FindViewById<EditText>(Resource.Id.msg);
            m.Text = v.Text;
            m.Image = _postImage;
            var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
            bool um = prefs.GetBoolean("use_maltese", false);
            // A non-null result is the validation message to show. Nothing is sent in that case.
            _errors = ValidationUtil.GetCommentMessage(m, um, this);
            if (_errors != null)
            {
                new AlertDialog.Builder(this)
                    .SetMessage(_errors)
                    .SetTitle(GetString(um ? Resource.String.validation_error_title_mt : Resource.String.validation_error_title))
                    .SetPositiveButton("OK", DismissErrors)
                    .SetCancelable(false)
                    .Show();
            } else
            {
                var b1 = FindViewById<Button>(Resource.Id.send);
                SetButtonEnabled(b1, false);
                if (um)
                {
                    b1.SetText(Resource.String.send_btn_sending_mt);
                } else
                {
                    b1.SetText(Resource.String.send_btn_sending);
                }
                var b2 = FindViewById<Button>(Resource.Id.photo1);
                SetButtonEnabled(b2, false);
                var b3 = FindViewById<Button>(Resource.Id.photo2);
                SetButtonEnabled(b3, false);
                // Cookies are kept so that the session set up by EnsureLoginAsync carries over to
                // the post and to the caching call below.
                using var hc = new HttpClient(new HttpClientHandler() { UseCookies = true });
                await AjaxUtil.EnsureLoginAsync(hc, _authDetails);
                var resp = await AjaxUtil.PostTicketCommentAsync(hc, _case.TicketId, m);
                // The buttons are looked up again after the awaits instead of reusing the
                // references taken before sending.
                b1 = FindViewById<Button>(Resource.Id.send);
                if (um)
                {
                    b1.SetText(Resource.String.send_btn_submit_mt);
                } else
                {
                    b1.SetText(Resource.String.send_btn_submit);
                }
                SetButtonEnabled(b1, true);
                b2 = FindViewById<Button>(Resource.Id.photo1);
                SetButtonEnabled(b2, true);
                b3 = FindViewById<Button>(Resource.Id.photo2);
                SetButtonEnabled(b3, true);
                // On success the form is reset: text cleared, preview hidden, and the remove
                // button turned back into a choose button.
                if (resp != null)
                {
                    v.Text = string.Empty;
                    _postImage = null;
                    var i = FindViewById<ImageView>(Resource.Id.postImg);
                    i.SetImageBitmap(null);
                    i.Visibility = ViewStates.Gone;
                    b3.SetText(um ? Resource.String.btn_image_choose_mt : Resource.String.btn_image_choose);
                    // The image is stored locally under the id the server returned, keyed to the
                    // new comment.
                    if (m.Image != null)
                    {
                        await StorageUtil.StoreCommentImageAsync(resp.Id, m.Image.ImageBody);
                    }
                    // The returned comment is shown at once, before the full reload in
                    // RefreshCommentsAsync replaces the list.
                    _comments.Add(resp);
                    _adapter.NotifyItemInserted(_comments.Count - 1);
                    // Caching failures are ignored so that the refresh still runs.
                    try
                    {
                        await AjaxUtil.CacheTicketCommentsAsync(hc, _authDetails, _case.TicketId);
                    } catch
                    {
                    }
                    await RefreshCommentsAsync();
                }
                else
                {
                    SubmitError();
                }
            }
        }
        /// <summary>
        /// Sends the star rating and the feedback text. The result is a bool: false opens the
        /// submit-error dialog.
        /// </summary>
        public async void OnSendFeedback(object sender, EventArgs e)
        {
            var m = new TicketFeedbackModel();
            var v = FindViewById<EditText>(Resource.Id.ticketFeedback);
            m.Feedback = v.Text;
            m.Rating = _rating;
            var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
            bool um = prefs.GetBoolean("use_maltese", false);
            // The rating is validated along with the text. With _rating still 0 from no star being
            // tapped, the message comes from ValidationUtil.
            _errors = ValidationUtil.GetErrorMessage(m, um, this);
            if (_errors != null)
            {
                new AlertDialog.Builder(this)
                    .SetMessage(_errors)
                    .SetTitle(GetString(um ? Resource.String.validation_error_title_mt : Resource.String.validation_error_title))
                    .SetPositiveButton("OK", DismissErrors)
                    .SetCancelable(false)
                    .Show();
            }
            else
            {
                var b = FindViewById<Button>(Resource.Id.sendFeedback);
                SetButtonEnabled(b, false);
                if (um)
                {
                    b.SetText(Resource.String.send_btn_sending_mt);
                } else
                {
                    b.SetText(Resource.String.send_btn_sending);
                }
                var hc = new HttpClient(new HttpClientHandler() { UseCookies = true });
                await AjaxUtil.EnsureLoginAsync(hc, _authDetails);
                var resp = await AjaxUtil.PostTicketFeedbackAsync(hc, _case.TicketId, m);
                b = FindViewById<Button>(Resource.Id.sendFeedback);
                if (um)
                {
                    b.SetText(Resource.String.send_btn_submitFeedback_mt);
                } else
                {
                    b.SetText(Resource.String.send_btn_submitFeedback);
                }
                SetButtonEnabled(b, true);
                // On success the feedback box is hidden at once through UpdateCommentAvailability.
                // The stored flag is set to false so the feedback box isn't offered for this case
                // again.
                if (resp)
                {
                    _canFeedback = false;
                    await UpdateCommentAvailability();
                    await StorageUtil.SetTicketFeedbackPostabilityAsync(_case.TicketId, false);
                }
                else
                {
                    SubmitError();
                }
            }
        }
        /// <summary>
        /// With camera permission, the camera writes a full-size photo to gnt.jpg through a
        /// FileProvider URI, and the result comes back to OnActivityResult under request code 1.
        /// Without permission, the request is made and OnRequestPermissionsResult calls this method
        /// again once it is granted.
        /// </summary>
        public void OnTakePhoto(object sender, EventArgs e)
        {
            Android.Util.Log.Verbose("QUEUE", "take photo chosen");
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Camera) == Android.Content.PM.Permission.Granted)
            {
                Android.Util.Log.Verbose("QUEUE", "have perms");
                var camIntent = new Intent(Android.Provider.MediaStore.ActionImageCapture);
                var file = new Java.IO.File(GetExternalFilesDir(null), "gnt.jpg");
                _cameraPath = file.Path;
                var uri = FileProvider.GetUriForFile(this, "com.garlelin.garbyandtidy.provider", file);
                var resInfoList = PackageManager.QueryIntentActivities(camIntent, PackageInfoFlags.MatchDefaultOnly);
                // Each activity that can handle the capture intent gets read and write access to
                // the URI, so whichever camera app the system picks can write the file.
                foreach (var item in resInfoList)
                {
                    Android.Util.Log.Verbose("QUEUE", item.ActivityInfo.PackageName);
                    GrantUriPermission(item.ActivityInfo.PackageName, uri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                }
                Android.Util.Log.Verbose("QUEUE", "start camera");
                camIntent.PutExtra(Android.Provider.MediaStore.ExtraOutput, uri);
                StartActivityForResult(camIntent, 1);
            }
            else
            {
                Android.Util.Log.Verbose("QUEUE", "requesting perms");
                ActivityCompat.RequestPermissions(this, new[] { Android.Manifest.Permission.Camera }, 1);
            }
        }
        /// <summary>
        /// The same button toggles. With no photo it opens a picker (request code 2). With a photo
        /// it removes it and enables the camera button again.
        /// </summary>
        public async void OnChooseImage(object sender, EventArgs e)
        {
            if (_postImage == null)
            {
                // choose images
                var imgIntent = new Intent(Intent.ActionGetContent);
                imgIntent.SetType("image/*");
                StartActivityForResult(Intent.CreateChooser(imgIntent, "Pick Image"), 2);
            } else
            {
                // clear image
                _postImage = null;
                var iv = FindViewById<ImageView>(Resource.Id.postImg);
                iv.SetImageBitmap(null);
                iv.Visibility = ViewStates.Gone;
                var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
                bool um = prefs.GetBoolean("use_maltese", false);
                var c1 = FindViewById<Button>(Resource.Id.photo1);
                SetButtonEnabled(c1, true);
                var c2 = FindViewById<Button>(Resource.Id.photo2);
                if (um)
                {
                    c2.SetText(Resource.String.btn_image_choose_mt);
                } else
                {
                    c2.SetText(Resource.String.btn_image_choose);
                }
                // The short await yields to the UI loop before FixListHeight reads view heights
                // after the preview is hidden.
                await Task.Delay(15);
                FixListHeight(true);
            }
        }
        /// <summary>
        /// Reads only the image bounds, then picks the power-of-two sample size that keeps half the
        /// sampled size above the target. The shorter side targets shortestSide and the longer side
        /// is scaled in proportion. For example, 4000x3000 with 720 gives targets 960x720. The
        /// halves are 2000x1500. 1500 &gt; 720 and 2000 &gt; 960 gives 2. 750 &gt; 720 and 1000
        /// &gt; 960 gives 4. 375 fails the test, so the result is 4. The stream is consumed, so
        /// callers must reopen it.
        /// </summary>
        internal static int GetImageSampleSize(Stream imageStream, int shortestSide)
        {
            var decodeBoundsOptions = new BitmapFactory.Options();
            decodeBoundsOptions.InJustDecodeBounds = true;
            BitmapFactory.DecodeStream(imageStream, null, decodeBoundsOptions);
            float width = decodeBoundsOptions.OutWidth;
            float height = decodeBoundsOptions.OutHeight;
            float shortestComparitor = shortestSide;
            int comparedWidth = 0;
            int comparedHeight = 0;
            if (width > height)
            {
                comparedWidth = (int)Math.Floor(shortestComparitor / height * width);
                comparedHeight = shortestSide;
            }
            else
            {
                comparedWidth = shortestSide;
                comparedHeight = (int)Math.Floor(shortestComparitor / width * height);
            }
            // We're going to scale down the image, so we want the smallest difference between the 
            // image size and our comparitor to be greater than 1.
            var heightRatio = (int)height / 2;
            // Both halves must stay above their targets, so the loop stops as soon as either side
            // would drop to its target or below.
            var widthRatio = (int)width / 2;
            int sampleSize = 1;
            while (heightRatio / sampleSize > comparedHeight && widthRatio / sampleSize > comparedWidth)
            {
                sampleSize *= 2;
            }
            return sampleSize;
        }
        internal static byte[] ProcessImageStream(Stream imageStream, int shortestSide, int sampleSize, int? rotate = null)
        {
            // Now that we have the sample size, we actually need to decode the normal, incroppped image, so we create some new options.
            var decodeOptions = new BitmapFactory.Options();

            // We pass then inSampleSize option, which tells the decoder to subset the original image when decoding.
            decodeOptions.InSampleSize = sampleSize;

            // Decode The Bitmap
            var decodedBitmap = BitmapFactory.DecodeStream(imageStream, null, decodeOptions);
            // The stream is disposed here. The caller's later Dispose on the same stream therefore
            // runs on one that is already closed.
            imageStream.Dispose();
            
            // When an EXIF orientation is given, the bitmap is always copied through a matrix.
            // Orientation 0 or an unmapped value leaves the matrix as identity, so the copy is
            // unrotated.
            if (rotate != null)
            {
                var rmat = new Matrix();
                if (rotate.Value != 0)
                {
                    rmat.PreRotate(ExifToDegrees(rotate.Value));
                }
                decodedBitmap = Bitmap.CreateBitmap(decodedBitmap, 0, 0, decodedBitmap.Width, decodedBitmap.Height, rmat, true);
            }

            // Sizes are taken after rotation, so the short side is measured on the upright image.
            // Continuing the example, a 1000x750 decode is scaled to exactly 960x720 and saved as
            // JPEG at quality 90.
            float width = decodedBitmap.Width;
			float height = decodedBitmap.Height;
			float shortestComparitor = shortestSide;
			int comparedWidth = 0;
			int comparedHeight = 0;
			if (width > height)
			{
				comparedWidth = (int)Math.Floor(shortestComparitor / height * width);
				comparedHeight = shortestSide;
			}
			else
			{
				comparedWidth = shortestSide;
				comparedHeight = (int)Math.Floor(shortestComparitor / width * height);
			}
			var resizedBitmap = Bitmap.CreateScaledBitmap(decodedBitmap, comparedWidth, comparedHeight, true);
            decodedBitmap.Dispose();

            MemoryStream outStream = new MemoryStream();
            resizedBitmap.Compress(Bitmap.CompressFormat.Jpeg, 90, outStream);
            byte[] bytes = outStream.ToArray();
            resizedBitmap.Dispose();
            outStream.Dispose();
            return bytes;
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // If any permission in the result is denied, nothing is done. An empty result array,
            // such as from a cancelled request, counts as denied.
            bool gr = grantResults.Length > 0;
            foreach (var pr in grantResults)
            {
                gr = gr && pr == Android.Content.PM.Permission.Granted;
            }
            if (gr)
            {
                switch (requestCode)
                {
                    // Request code 1 is the camera request from OnTakePhoto. Calling it again now
                    // passes the permission check and opens the camera.
                    case 1:
                        OnTakePhoto(null, null);
                        break;
                }
            }
        }
        /// <summary>
        /// Only the three rotation values 6, 3 and 8 map to 90, 180 and 270 degrees. Every other
        /// value, including the mirrored ones, gives 0.
        /// </summary>
        private static int ExifToDegrees(int exifOrientation)
        {
            if (exifOrientation == 6)
            { return 90; }
            else if (exifOrientation == 3)
            { return 180; }
            else if (exifOrientation == 8)
            { return 270; }
            return 0;
        }
        /// <summary>
        /// Handles both photo sources: 1 is the camera file and 2 is a picker URI in data.Data.
        /// Cancelled results and other request codes are ignored.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (resultCode == Android.App.Result.Ok)
            {
                switch (requestCode)
                {
                    case 1:
                    case 2:
                        Stream input = null;
                        // ProcessImageStream re-encodes every photo, from the camera or the
                        // gallery, as JPEG, so that is its mime whatever the source's type.
                        var mime = "image/jpeg";
                        if (requestCode == 1)
                        {
                            input = System.IO.File.OpenRead(_cameraPath);
                        }
                        else if (requestCode == 2)
                        {
							input = ContentResolver.OpenInputStream(data.Data);
                        }
                        // The shorter side of the posted photo becomes 720 pixels, as the
                        // GetImageSampleSize example shows.
                        var maxsize = 720;
                        var sampleSize = GetImageSampleSize(input, maxsize);
                        // The bounds pass consumed the stream, so the image is reopened before the
                        // real decode.
                        input.Dispose();
                        GC.Collect();
                        int? orient = null;
						if (requestCode == 1)
						{
							input = System.IO.File.OpenRead(_cameraPath);
							var exif = new ExifInterface(_cameraPath);
							orient = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);
						}
						else if (requestCode == 2)
						{
							input = ContentResolver.OpenInputStream(data.Data);
							// ExifInterface reads from its own stream, separate from the one the
							// decode will use.
							var exifr = ContentResolver.OpenInputStream(data.Data);
							var exif = new ExifInterface(exifr);
							orient = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);
							exifr.Dispose();
						}
						var outData = ProcessImageStream(input, maxsize, sampleSize, orient);
						input.Dispose();
                        GC.Collect();
                        // The photo is stored on the instance in _latest, the most recently
                        // constructed CaseActivity.
                        _latest._postImage = new ImageModel() { ImageBody = Convert.ToBase64String(outData), ImageMime = mime };
                        // The preview is decoded from the re-encoded bytes, so it shows exactly
                        // what will be uploaded.
                        var b = BitmapFactory.DecodeByteArray(outData, 0, outData.Length);
                        var iv = FindViewById<ImageView>(Resource.Id.postImg);
                        iv.SetImageBitmap(b);
                        iv.Visibility = ViewStates.Visible;
                        var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
                        bool um = prefs.GetBoolean("use_maltese", false);
                        var c1 = FindViewById<Button>(Resource.Id.photo1);
                        SetButtonEnabled(c1, false);
                        var c2 = FindViewById<Button>(Resource.Id.photo2);
                        if (um)
                        {
                            c2.SetText(Resource.String.btn_image_remove_mt);
                        }
                        else
                        {
                            c2.SetText(Resource.String.btn_image_remove);
                        }
                        await Task.Delay(15);
                        FixListHeight(true);
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the comment list's minimum height to what is left of linearLayoutChrome after the
        /// visible boxes, the rule line and 8dp. For example, at density 2 with a chrome height of
        /// 1200, a message box of 300, the other boxes gone and a rule of 2, the result is
        /// 1200-300-0-0-2-16 = 882. The floor is 1dp. Without force, the work is skipped unless the
        /// chrome size changed.
        /// </summary>
        private void FixListHeight(bool force)
        {
            var lt = FindViewById<View>(Resource.Id.linearLayoutChrome);
            if (lt != null)
            {
                // linearlayout is only available on portrait mode
                if (force || lt.Width != _width || lt.Height != _height)
                {
                    // The message and feedback field heights are also recorded here. _msgHeight
                    // lets OnTextChange tell when the message field has resized.
                    _width = lt.Width;
                    _height = lt.Height;
                    // set comment list height
                    var p1 = (int)(1 * Resources.DisplayMetrics.Density); // 1dp
                    var p2 = (int)(8 * Resources.DisplayMetrics.Density); // 8dp, two 4dp bottom margins
                    var el1 = FindViewById<View>(Resource.Id.msgBox);
                    var el1h = el1.Visibility == ViewStates.Gone ? 0 : el1.Height;
                    var el2 = FindViewById<View>(Resource.Id.feedbackBox);
                    var el2h = el2.Visibility == ViewStates.Gone ? 0 : el2.Height;
                    var el3 = FindViewById<View>(Resource.Id.ticketFinalMsg);
                    var el3h = el3.Visibility == ViewStates.Gone ? 0 : el3.Height;
                    var el4 = FindViewById<View>(Resource.Id.ticketHr);
                    var el5 = FindViewById<View>(Resource.Id.commments);
                    var el6 = FindViewById<View>(Resource.Id.msg);
                    var el7 = FindViewById<View>(Resource.Id.ticketFeedback);
                    _msgHeight = el6.Height;
                    _feedbackHeight = el7.Height;
                    var mi = lt.Height - el1h - el2h - el3h - el4.Height - p2; // leaving mi units height
                    el5.SetMinimumHeight(Math.Max(mi, p1));
                }
            }
        }
        /// <summary>
        /// Recomputes the list height only when typing changed the message field's height, for
        /// example when a new line wraps.
        /// </summary>
        public void OnTextChange(object sender, Android.Text.TextChangedEventArgs e)
        {
            var v = FindViewById<TextView>(Resource.Id.msg);
            if (v.Height != _msgHeight)
                FixListHeight(true);
        }
        /// <summary>
        /// Layout changes fire often. A non-forced call returns early unless the chrome's size
        /// actually changed.
        /// </summary>
        private void OnWindowAttach(object sender, View.LayoutChangeEventArgs e)
        {
            FixListHeight(false);
        }
        /// <summary>
        /// A null image hides that view. Any image shows both that view and the detail box.
        /// </summary>
        private void SetImage(byte[] bits, int viewId)
        {
            var v = FindViewById<ImageView>(viewId);
            if (bits != null)
            {
                var b = BitmapFactory.DecodeByteArray(bits, 0, bits.Length);
                v.SetImageBitmap(b);
                v.Visibility = ViewStates.Visible;
                FindViewById<View>(Resource.Id.detailBox).Visibility = ViewStates.Visible;
            } else
            {
                v.SetImageBitmap(null);
                v.Visibility = ViewStates.Gone;
            }
        }
        /// <summary>
        /// Fetches at most the first three of the case's images into the three image views. numImgs
        /// is the last index, so an empty array gives -1 and fetches nothing.
        /// </summary>
        async Task FetchImages(HttpClient hc)
        {
            if (_case != null && _case.Images != null)
            {
                var numImgs = _case.Images.Length - 1;
                if (0 <= numImgs)
                {
                    SetImage(await AjaxUtil.GetTicketImageAsync(hc, _authDetails, _case.TicketId, 0), Resource.Id.ticketImage0);
                }
                if (1 <= numImgs)
                {
                    var bits2 = await AjaxUtil.GetTicketImageAsync(hc, _authDetails, _case.TicketId, 1);
                    SetImage(bits2, Resource.Id.ticketImage1);
                }
                if (2 <= numImgs)
                {
                    var bits3 = await AjaxUtil.GetTicketImageAsync(hc, _authDetails, _case.TicketId, 2);
                    SetImage(bits3, Resource.Id.ticketImage2);
                }
            }
        }

        // returns true if update needs to be reflected in list
        async Task<bool> UpdateCommentAvailability()
        {
            // Commenting stays open while the case isn't closed. Once there are at least three
            // comments, one of the three newest must be a system comment. For example, three user
            // comments in a row close the box and show the final message, because the case isn't
            // closed.
            var last3comms = _comments.OrderByDescending(t => t.UpdateTime).Take(3).ToArray();
            var canPost = _case.Status != "closed";
            if (last3comms.Length == 3)
            {
                canPost = canPost && !last3comms.All(t => !t.IsSystemComment);
            }
            var msgBox = FindViewById<View>(Resource.Id.msgBox);
            var feedbackBox = FindViewById<View>(Resource.Id.feedbackBox);
            var finalMsgBox = FindViewById<View>(Resource.Id.ticketFinalMsg);
            var msgBoxVisibility = canPost ? ViewStates.Visible : ViewStates.Gone;
            var finalMsgVisibility = (!canPost && _case.Status != "closed") ? ViewStates.Visible : ViewStates.Gone;
            var feedbackVisibility = _canFeedback ? ViewStates.Visible : ViewStates.Gone;
            // Visibility is written only when one of the three boxes changes. The true return
            // tells callers the list height was already refit here.
            if ((msgBoxVisibility != msgBox.Visibility) || (finalMsgVisibility != finalMsgBox.Visibility) || (feedbackVisibility != feedbackBox.Visibility))
            {
                msgBox.Visibility = msgBoxVisibility;
                feedbackBox.Visibility = feedbackVisibility;
                finalMsgBox.Visibility = finalMsgVisibility;
                await Task.Delay(15);
                FixListHeight(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reloads all comments and replaces the list contents. It then updates the status label
        /// from storage and the box visibility.
        /// </summary>
        async Task RefreshCommentsAsync()
        {
            var prevCnt = _comments.Count;
            var comms = await AjaxUtil.GetTicketCommentsAsync(new HttpClient(new HttpClientHandler() { UseCookies = true }), _authDetails, _case.TicketId);
            _comments.Clear();
            _comments.AddRange(comms);
			var minsago = DateTime.Now.AddMinutes(-2); // 2 minute lag
			// newstart is the position, counted within the filtered sequence, of the last comment
			// updated at least two minutes ago. It is 0 when there is one such comment or none.
			// For example, comments updated 10, 5 and 1 minutes ago give newstart = 1. A previous
			// count of 3 then gives a changed range starting at 2 of length 1 and an inserted
			// range at 3 of length 0.
			var newstart = comms.Where(t => t.UpdateTime <= minsago).Select((t, i) => i).LastOrDefault();
			_fetched = true;
            if (newstart == 0)
            {
                _adapter.NotifyDataSetChanged(); // comments weren't modified or nothing to refresh (first item is new comment - NotifyItemInserted called from elsewhere)
            } else
            {
                _adapter.NotifyItemRangeChanged(newstart + 1, prevCnt - 1 - newstart);
                _adapter.NotifyItemRangeInserted(prevCnt, _comments.Count - prevCnt);
            }
            // Null means no stored status. In that case the current status and its label are kept.
            var statusnew = await StorageUtil.GetTicketStatusAsync(_case.TicketId);
            if (statusnew != null)
            {
                _case.Status = statusnew;
                var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
                bool um = prefs.GetBoolean("use_maltese", false);
                if (um)
                {
                    // The label is the string resource named after the status plus _mt or _en.
                    FindViewById<TextView>(Resource.Id.ticketStatus).SetText(GetString(Resources.GetIdentifier(_case.Status + "_mt", "string", PackageName)), TextView.BufferType.Normal);
                } else
                {
                    FindViewById<TextView>(Resource.Id.ticketStatus).SetText(GetString(Resources.GetIdentifier(_case.Status + "_en", "string", PackageName)), TextView.BufferType.Normal);
                }
            }
			if (!await UpdateCommentAvailability())
			{
				await Task.Delay(15);
				FixListHeight(true);
			}
		}

        /// <summary>
        /// async void wrapper, so that refreshing can be used as a plain callback by CommentWatcher
        /// and started without waiting.
        /// </summary>
        async void RefreshComments()
        {
            await RefreshCommentsAsync();
        }

        /// <summary>
        /// Must call SetContentView before any FindViewById. On first launch the case and the auth
        /// details come from intent extras. After recreation they stay null here and are filled by
        /// OnRestoreInstanceState.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            Log.Verbose("QUEUE", "on create");
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Case);
            if (savedInstanceState == null)
            {
                // A missing extra becomes the JSON literal "null", which deserializes to null
                // instead of throwing.
                _case = Newtonsoft.Json.JsonConvert.DeserializeObject<UserTicketModel>(Intent.GetStringExtra("case_case") ?? "null");
                _authDetails = Newtonsoft.Json.JsonConvert.DeserializeObject<ServiceAuthModel>(Intent.GetStringExtra("case_authDetails") ?? "null");
            }
            FindViewById<View>(Resource.Id.backBtn).Click += new EventHandler(OnBack);
            var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
            bool um = prefs.GetBoolean("use_maltese", false);
            if (_case != null)
            {
                // header
                FindViewById<TextView>(Resource.Id.ticketId).SetText(_case.TicketId, TextView.BufferType.Normal);
                FindViewById<TextView>(Resource.Id.ticketDate).SetText(_case.UpdateTime.ToString("g"), TextView.BufferType.Normal);
                FindViewById<TextView>(Resource.Id.detailsComplaint).SetText(_case.Complaint, TextView.BufferType.Normal);
                // detail box
                FindViewById<TextView>(Resource.Id.titleDateLogged).SetText(um ? Resource.String.detailDateLogged_mt : Resource.String.detailDateLogged);
                FindViewById<TextView>(Resource.Id.detailClient).SetText(_case.Locality, TextView.BufferType.Normal);
                FindViewById<TextView>(Resource.Id.detailStreet).SetText(_case.Street, TextView.BufferType.Normal);
                // chrome
                if (um)
                {
                    FindViewById<TextView>(Resource.Id.detailClientTitle).SetText(Resource.String.detailClient_mt);
                    FindViewById<TextView>(Resource.Id.detailAddressTitle).SetText(Resource.String.detailLocality_mt);
                    FindViewById<TextView>(Resource.Id.detailStreetTitle).SetText(Resource.String.detailStreet_mt);
                    FindViewById<TextView>(Resource.Id.ticketFinalMsg).SetText(Resource.String.messageClosed_mt);
                    FindViewById<TextView>(Resource.Id.ticketStatus).SetText(GetString(Resources.GetIdentifier(_case.Status + "_mt", "string", PackageName)), TextView.BufferType.Normal);
                }
                else
                {
                    FindViewById<TextView>(Resource.Id.ticketStatus).SetText(GetString(Resources.GetIdentifier(_case.Status + "_en", "string", PackageName)), TextView.BufferType.Normal);
                }
            }
            // The list and the adapter are created in both cases, because OnRestoreInstanceState
            // adds the saved comments to this same list.
            _listView = FindViewById<RecyclerView>(Resource.Id.commments);
            var layoutMgr = new LinearLayoutManager(this);
            _listView.SetLayoutManager(layoutMgr);
            _comments = new List<TicketCommentViewModel>();
            _adapter = new CommentAdapter(this, _comments, _authDetails);
            _listView.SetAdapter(_adapter);
            // controls
            Log.Verbose("QUEUE", "click hook");
            var b2 = FindViewById<Button>(Resource.Id.photo1);
            b2.Click += new EventHandler(OnTakePhoto);
            if (um)
            {
                b2.SetText(Resource.String.btn_image_camera_mt);
            }
            var b3 = FindViewById<Button>(Resource.Id.photo2);
            b3.Click += new EventHandler(OnChooseImage);
            if (um)
            {
                b3.SetText(Resource.String.btn_image_choose_mt);
            }
            var b4 = FindViewById<Button>(Resource.Id.send);
            b4.Click += new EventHandler(OnSend);
            if (um)
            {
                b4.SetText(Resource.String.send_btn_submit_mt);
            }
            var b5 = FindViewById<Button>(Resource.Id.sendFeedback);
            b5.Click += new EventHandler(OnSendFeedback);
            if (um)
            {
                b5.SetText(Resource.String.send_btn_submitFeedback_mt);
                var f1 = FindViewById<TextView>(Resource.Id.msg);
                f1.SetHint(Resource.String.msg_hint_mt);
                FindViewById<TextView>(Resource.Id.ticketFeedback).SetHint(Resource.String.feedback_hint_mt);
            }
            // In either language the list height follows the message box as it grows.
            FindViewById<TextView>(Resource.Id.msg).TextChanged += new EventHandler<TextChangedEventArgs>(OnTextChange);
            FindViewById<ImageButton>(Resource.Id.starbtn1).Click += new EventHandler(OnStar1);
            FindViewById<ImageButton>(Resource.Id.starbtn2).Click += new EventHandler(OnStar2);
            FindViewById<ImageButton>(Resource.Id.starbtn3).Click += new EventHandler(OnStar3);
            FindViewById<ImageButton>(Resource.Id.starbtn4).Click += new EventHandler(OnStar4);
            FindViewById<ImageButton>(Resource.Id.starbtn5).Click += new EventHandler(OnStar5);
            var w = FindViewById<View>(Resource.Id.linearLayoutChrome);
            // linearLayoutChrome exists only in some layouts, so list fitting is hooked up only
            // when it is present.
            if (w != null) w.LayoutChange += new EventHandler<View.LayoutChangeEventArgs>(OnWindowAttach);

            if (savedInstanceState == null)
            {
                // load comments
                var hc = new HttpClient(new HttpClientHandler() { UseCookies = true });
                // we first get via cache/offline mode; we can do online, but we probably won't get updated images
                // so we want IMMEDIATE feedback, then progressive update
                var comms = await AjaxUtil.GetTicketCommentsAsync(hc, _authDetails, _case.TicketId);
                // The comments are shown first. Login and the feedback check come afterwards, so
                // the list appears before those network calls finish.
                _comments.AddRange(comms);
                await FetchImages(hc);
                _adapter.NotifyDataSetChanged();
                // load feedback postability from net
                await AjaxUtil.EnsureLoginAsync(hc, _authDetails);
                var postAble = await AjaxUtil.GetTicketFeedbackPostabilityAsync(hc, _case.TicketId);
                _canFeedback = postAble;
                _fetched = true; // must be last and must follow assignment
                if (!await UpdateCommentAvailability())
                {
                    await Task.Delay(15);
                    FixListHeight(true); // sometimes the list doesn't display all available comments without these.
                }
                await AjaxUtil.CacheTicketCommentsAsync(hc, _authDetails, _case.TicketId);
                // do a refresh
                RefreshComments();
                // Marks the case as seen. It then registers for comment updates, which OnDestroy
                // removes.
                await StorageUtil.MakeTicketPristineAsync(_case.TicketId);
                CommentWatcher.Instance.AddHandler(this, RefreshComments, _case.TicketId);
            }
        }
        protected override void OnResume()
        {
            base.OnResume();
        }
        /// <summary>
        /// Unregisters from CommentWatcher so it no longer calls RefreshComments on this destroyed
        /// instance.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            CommentWatcher.Instance.RemoveHandler(this);
        }
        /// <summary>
        /// Restores what OnSaveInstanceState wrote, using the same keys, and redraws the header the
        /// same way as OnCreate. _cameraPath falls back to its current value when the key is
        /// absent.
        /// </summary>
        protected override async void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);
            _case = Newtonsoft.Json.JsonConvert.DeserializeObject<UserTicketModel>(savedInstanceState.GetString("case_case", "null"));
            _authDetails = Newtonsoft.Json.JsonConvert.DeserializeObject<ServiceAuthModel>(savedInstanceState.GetString("case_authDetails", "null"));
            _fetched = savedInstanceState.GetBoolean("case_fetched", false);
            _canFeedback = savedInstanceState.GetBoolean("case_canFeedback", false);
            _cameraPath = savedInstanceState.GetString("case_cameraPath", _cameraPath);
            _postImage = Newtonsoft.Json.JsonConvert.DeserializeObject<ImageModel>(savedInstanceState.GetString("case_postImage", "null"));
            SetRating(savedInstanceState.GetInt("case_rating", 0));
            var prefs = GetSharedPreferences("garbyprefs", FileCreationMode.Private);
            bool um = prefs.GetBoolean("use_maltese", false);
            if (_case != null)
            {
                // header
                FindViewById<TextView>(Resource.Id.ticketId).SetText(_case.TicketId, TextView.BufferType.Normal);
                FindViewById<TextView>(Resource.Id.ticketDate).SetText(_case.UpdateTime.ToString("g"), TextView.BufferType.Normal);
                FindViewById<TextView>(Resource.Id.detailsComplaint).SetText(_case.Complaint, TextView.BufferType.Normal);
                // detail box
                FindViewById<TextView>(Resource.Id.titleDateLogged).SetText(um ? Resource.String.detailDateLogged_mt : Resource.String.detailDateLogged, TextView.BufferType.Normal);
                FindViewById<TextView>(Resource.Id.detailClient).SetText(_case.Locality, TextView.BufferType.Normal);
                FindViewById<TextView>(Resource.Id.detailStreet).SetText(_case.Street, TextView.BufferType.Normal);
                // chrome
                if (um)
                {
                    FindViewById<TextView>(Resource.Id.detailClientTitle).SetText(Resource.String.detailClient_mt);
                    FindViewById<TextView>(Resource.Id.detailAddressTitle).SetText(Resource.String.detailLocality_mt);
                    FindViewById<TextView>(Resource.Id.detailStreetTitle).SetText(Resource.String.detailStreet_mt);
                    FindViewById<TextView>(Resource.Id.ticketFinalMsg).SetText(Resource.String.messageClosed_mt);
                    FindViewById<TextView>(Resource.Id.ticketStatus).SetText(GetString(Resources.GetIdentifier(_case.Status + "_mt", "string", PackageName)), TextView.BufferType.Normal);
                }
                else
                {
                    FindViewById<TextView>(Resource.Id.ticketStatus).SetText(GetString(Resources.GetIdentifier(_case.Status + "_en", "string", PackageName)), TextView.BufferType.Normal);
                }
            }
            // Rebuilds the preview and the remove-button state from the saved base64 body.
            if (_postImage != null)
            {
                var bits = Convert.FromBase64String(_postImage.ImageBody);
                var b = BitmapFactory.DecodeByteArray(bits, 0, bits.Length);
                var iv = FindViewById<ImageView>(Resource.Id.postImg);
                iv.SetImageBitmap(b);
                iv.Visibility = ViewStates.Visible;
                var c1 = FindViewById<Button>(Resource.Id.photo1);
                SetButtonEnabled(c1, false);
                var c2 = FindViewById<Button>(Resource.Id.photo2);
                if (um)
                {
                    c2.SetText(Resource.String.btn_image_remove_mt);
                }
                else
                {
                    c2.SetText(Resource.String.btn_image_remove);
                }
                await Task.Delay(15);
                FixListHeight(true);
            }
            // When comments were already loaded, the saved copies are reused and only the images
            // are fetched again. Otherwise the full first-launch load runs, including login and
            // the feedback check.
            if (_fetched)
            {
                var comms = Newtonsoft.Json.JsonConvert.DeserializeObject<TicketCommentViewModel[]>(savedInstanceState.GetString("case_comments", "null"));
                _comments.AddRange(comms);
                var hc = new HttpClient(new HttpClientHandler() { UseCookies = true });
                await FetchImages(hc);
                _adapter.NotifyDataSetChanged();
                if (!await UpdateCommentAvailability())
                {
                    await Task.Delay(15);
                    FixListHeight(true);
                }
                await StorageUtil.MakeTicketPristineAsync(_case.TicketId);
                CommentWatcher.Instance.AddHandler(this, RefreshComments, _case.TicketId);
            }
            else
            {
                // load comments
                var hc = new HttpClient(new HttpClientHandler() { UseCookies = true });
                var comms = await AjaxUtil.GetTicketCommentsAsync(hc, _authDetails, _case.TicketId);
                _comments.AddRange(comms);
                await FetchImages(hc);
                _adapter.NotifyDataSetChanged();
				// load feedback postability from net
				await AjaxUtil.EnsureLoginAsync(hc, _authDetails);
				var postAble = await AjaxUtil.GetTicketFeedbackPostabilityAsync(hc, _case.TicketId);
				_canFeedback = postAble;
                _fetched = true;
                if (!await UpdateCommentAvailability())
                {
                    await Task.Delay(15);
                    FixListHeight(true);
                }
                await StorageUtil.MakeTicketPristineAsync(_case.TicketId);
                CommentWatcher.Instance.AddHandler(this, RefreshComments, _case.TicketId);
            }
            // Dialogs that were open at save time are shown again. Their dismiss handlers clear
            // the flags so they don't reappear after the next recreation.
            _errors = savedInstanceState.GetString("case_errors", null);
            if (_errors != null)
            {
                new AlertDialog.Builder(this)
                    .SetMessage(_errors)
                    .SetTitle(GetString(um ? Resource.String.validation_error_title_mt : Resource.String.validation_error_title))
                    .SetPositiveButton("OK", DismissErrors)
                    .SetCancelable(false)
                    .Show();
            }
            _submitErrorShown = savedInstanceState.GetBoolean("case_errors2", false);
            if (_submitErrorShown)
            {
                SubmitError();
            }
        }
        /// <summary>
        /// Every key written here is read back in OnRestoreInstanceState. A renamed key loses that
        /// piece of state silently, because every read has a default. The comment list and the
        /// photo are stored as JSON, with the photo body in base64.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString("case_case", Newtonsoft.Json.JsonConvert.SerializeObject(_case));
            outState.PutString("case_authDetails", Newtonsoft.Json.JsonConvert.SerializeObject(_authDetails));
            outState.PutString("case_comments", Newtonsoft.Json.JsonConvert.SerializeObject(_comments));
            outState.PutString("case_postImage", Newtonsoft.Json.JsonConvert.SerializeObject(_postImage));
            outState.PutBoolean("case_fetched", _fetched);
            outState.PutBoolean("case_canFeedback", _canFeedback);
            outState.PutString("case_cameraPath", _cameraPath);
            outState.PutString("case_errors", _errors);
            outState.PutBoolean("case_errors2", _submitErrorShown);
            outState.PutInt("case_rating", _rating);
        }
    }
}
