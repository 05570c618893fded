/*
 * Shows a list of ticket comments in a RecyclerView. CommentAdapter inflates a comment_row view
 * for each holder and passes the comment at each position to CommentHolder.BindData. BindData
 * fills in the text, the time and an author label whose language follows a stored preference, then
 * downloads any attached image using the shared auth details. The adapter gives its activity and
 * auth model to every holder it creates, and it reads the caller's list directly for both items
 * and count.
 */
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using System.Net.Http;
using AndroidX.RecyclerView.Widget;
using V7Widget = AndroidX.RecyclerView.Widget;
using Android.OS;
using Android.Content;

namespace GarbyAndTidy
{
    public class CommentHolder : RecyclerView.ViewHolder
    {
        private TextView TextLbl;
        private TextView UserLbl;
        private TextView TimeLbl;
        private ImageView Image;
        /// <summary>
        /// Holds the comment most recently bound to this row, so that a download which finishes
        /// later can check whether it still belongs here.
        /// </summary>
        private TicketCommentViewModel Comment;
        private Activity _ctx;
        private ServiceAuthModel _authDetails;

        public CommentHolder(Activity ctx, View v, ServiceAuthModel authDetails) : base(v)
        {
            _ctx = ctx;
            _authDetails = authDetails;
            TextLbl = v.FindViewById<TextView>(Resource.Id.commentTextLabel);
            UserLbl = v.FindViewById<TextView>(Resource.Id.commentUserLabel);
            TimeLbl = v.FindViewById<TextView>(Resource.Id.commentTimeLabel);
            Image = v.FindViewById<ImageView>(Resource.Id.commentThumbnail);

        }

        /// <summary>
        /// async void: callers cannot await or catch failures; a throw from the image download is
        /// not returned to the adapter. Because rows are recycled, a download that finishes after
        /// the row is bound to another comment is dropped.
        /// </summary>
        public async void BindData(TicketCommentViewModel c)
        {
            Comment = c;
            TextLbl.SetText(c.Text, TextView.BufferType.Normal);
            // The "g" format gives the short date and short time in the device's current culture.
            TimeLbl.SetText(c.UpdateTime.ToString("g"), TextView.BufferType.Normal);

            // The use_maltese preference is read again on every bind, so a change to it shows on
            // rows bound afterwards; it defaults to false, which selects the English strings.
            if (_ctx.GetSharedPreferences("garbyprefs", FileCreationMode.Private).GetBoolean("use_maltese", false))
            {
                UserLbl.SetText(c.IsSystemComment ? Resource.String.systemname_mt : Resource.String.registereduser_mt);
            }
            else
            {
                UserLbl.SetText(c.IsSystemComment ? Resource.String.systemname : Resource.String.registereduser);
            }

            if (c.Image != null)
            {

                // A new handler and client are made per bind with an image, so each row that has a
                // picture opens its own cookie store and connection, released when the bind ends.
                var handler = new HttpClientHandler()
                {
                    UseCookies = true
                };
                using var client = new HttpClient(handler);

                var bytes = await AjaxUtil.GetCommentImageAsync(client, _authDetails, c.Id);
                // This is a reference comparison, so a rebind to a different object with equal
                // content also drops the result.
                if (Comment != c)
                    return;
                if(bytes != null)
                {
                    var img = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
                    Image.SetImageBitmap(img);
                    Image.Visibility = ViewStates.Visible;

                }
                else
                {
                    // A failed or empty fetch hides the thumbnail instead of leaving the bitmap
                    // from an earlier comment in place.
                    Image.SetImageBitmap(null);
                    Image.Visibility = ViewStates.Gone;
                }            
            }
            else
            {
                // The bitmap must be cleared here because a recycled row may still show the
                // previous comment's picture.
                Image.SetImageBitmap(null);
                Image.Visibility = ViewStates.Gone;
            }
        }

    }

    public class CommentAdapter : RecyclerView.Adapter
    {
        private Activity _ctx;
        private List<TicketCommentViewModel> _comments;
        private ServiceAuthModel _authDetails;

        public CommentAdapter(Activity ctx, List<TicketCommentViewModel> comments, ServiceAuthModel authDetails)
        {
            _ctx = ctx;
            _comments = comments;
            _authDetails = authDetails;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // Passing false leaves attaching to RecyclerView, while the parent still supplies the
            // layout parameters.
            View v = LayoutInflater.FromContext(_ctx).Inflate(Resource.Layout.comment_row, parent, false);
            return new CommentHolder(_ctx, v, _authDetails);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // The cast holds because OnCreateViewHolder only ever creates CommentHolder instances.
            CommentHolder h = (CommentHolder)holder;
            h.BindData(_comments[position]);
        }

        public override int ItemCount
        {
            get { return _comments.Count; }
        }

    }
}
