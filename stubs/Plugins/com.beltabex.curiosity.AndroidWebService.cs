// Stand-in for the Android Java class com.beltabex.curiosity.AndroidWebService that NetworkOperation
// calls through AndroidJavaObject: asynchronous HTTP POSTs, here with HttpClient.
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace com.beltabex.curiosity
{
    public class AndroidWebService
    {
        class Post
        {
            public Task Task;
            public int ErrorCode;
            public string ErrorString = string.Empty;
            public byte[] Response = new byte[0];
        }

        static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        readonly ConcurrentDictionary<int, Post> m_posts = new ConcurrentDictionary<int, Post>();
        int m_nextHandle;

        public int createPostWithUrl(string url, string contentType, byte[] body)
        {
            ByteArrayContent content = new ByteArrayContent(body ?? new byte[0]);
            content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            Post post = new Post();
            int handle = Interlocked.Increment(ref m_nextHandle);
            m_posts[handle] = post;
            post.Task = Send(post, url, content);
            return handle;
        }

        static async Task Send(Post post, string url, HttpContent content)
        {
            try
            {
                using (HttpResponseMessage response = await s_client.PostAsync(url, content))
                {
                    post.Response = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        post.ErrorCode = (int)response.StatusCode;
                        post.ErrorString = "HTTP " + post.ErrorCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception e)
            {
                post.ErrorCode = -1;
                post.ErrorString = e.GetBaseException().Message;
            }
        }

        Post Get(int handle)
        {
            Post post;
            return m_posts.TryGetValue(handle, out post) && post.Task.IsCompleted ? post : null;
        }

        public int checkPostComplete(int handle)
        {
            return Get(handle) != null ? 1 : 0;
        }

        public int getPostErrorCode(int handle)
        {
            Post post = Get(handle);
            return post != null ? post.ErrorCode : 0;
        }

        public string getPostErrorString(int handle)
        {
            Post post = Get(handle);
            return post != null ? post.ErrorString : string.Empty;
        }

        public byte[] getPostResponseBytes(int handle)
        {
            Post post = Get(handle);
            return post != null ? post.Response : new byte[0];
        }

        public void destroyPost(int handle)
        {
            Post post;
            m_posts.TryRemove(handle, out post);
        }
    }
}
