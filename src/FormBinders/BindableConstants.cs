/*
 * Declares the form encodings, HTTP verbs and change actions used by the binders; each encoding
 * has its MIME type in a Description attribute.
 */
using System;

namespace Forms.FormBinders
{
    public enum EncType
    {
        [System.ComponentModel.Description("application/x-www-form-urlencoded")]
        UrlEncoded,
        [System.ComponentModel.Description("multipart/form-data")]
        Multipart,
        [System.ComponentModel.Description("application/json")]
        Json
    }

    public enum HttpVerb
    {
        Get,
        Post
       
    }

    public enum Action
    {
        Set,
        Add,
        Remove
    }

}
